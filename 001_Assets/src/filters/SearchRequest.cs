using System;

/// <summary>
/// A condition given by the text typed in a search field: set while the field is not empty.
/// </summary>
public abstract class SearchRequest<T> : FilterRequest<T>
{
	public event Action OnFilterValueChanged;

	private readonly SimpleFilterViewImpl view;

	protected SearchRequest(SimpleFilterViewImpl view, int orderId = 0)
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
		get { return view == null || view.IsNullOrEmpty() ? string.Empty : view.TextField.Value; }
	}

	public bool IsActive
	{
		get { return !string.IsNullOrEmpty(StringRequest); }
	}

	public abstract bool MatchFilter(T item);
}
