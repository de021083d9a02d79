/// <summary>The kinds of items a filter request looks at; the number orders the requests of one filter.</summary>
public static class FilterObjectType
{
	/// <summary>
	/// As an OrderID it sorts before any condition with a higher number.
	/// </summary>
	public const int Objects = 0;
}
