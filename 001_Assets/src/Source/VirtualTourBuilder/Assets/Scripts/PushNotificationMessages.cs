/// <summary>
/// Holds a composite format template whose {0} and {1} placeholders take two arguments.
/// </summary>
public class PushNotificationMessages
{
	// Example of a push notification message template. Text and parameters can be hardcoded or dynamically localized
	public static string TestMessageWith2Params = "Test message with 2 params. First param is {0}. Second param is {1}";
}
