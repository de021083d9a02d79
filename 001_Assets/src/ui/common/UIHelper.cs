/// <summary>
/// State the interface shares: whether user input is ignored for now (while screens animate, while a project loads).
/// </summary>
public static class UIHelper
{
	public static bool IgnoreInput { get; set; }
}
