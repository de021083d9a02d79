using System;

/// <summary>
/// A condition given by the text typed in a Unity UI search field (SimpleFilterViewImpl5): set while the field is not empty.
/// </summary>
public abstract class SearchRequest5<T> : FilterRequest<T>
{
	public event Action OnFilterValueChanged;

	private readonly SimpleFilterViewImpl5 view;

	protected SearchRequest5(SimpleFilterViewImpl5 view, int orderId = 0)
	{
		this.view = view;
		OrderID = orderId;
		if (view != null)
			view.OnFilterValueChanged += () =>
			{
				if (OnFilterValueChanged != null)
					OnFilterValueChanged();
			};
	}

	public int OrderID { get; set; }

	/// <summary>The text searched for.</summary>
	public string StringRequest
	{
		get { return view == null || view.IsNullOrEmpty() ? string.Empty : view.TextField.text; }
	}

	public bool IsActive
	{
		get { return !string.IsNullOrEmpty(StringRequest); }
	}

	public abstract bool MatchFilter(T item);
}
