/// <summary>
/// A condition given by the text typed in a Unity UI search field (SimpleFilterViewImpl5): set while the field is not empty.
/// </summary>
public abstract class SearchRequest5<T> : SearchRequest<T>
{
	/// <summary>
	/// The text is read through the lambda each time the base asks for it; it is not copied here.
	/// </summary>
	protected SearchRequest5(SimpleFilterViewImpl5 view, int orderId = 0)
		: base(view, () => view.TextField.text, orderId)
	{
	}
}
