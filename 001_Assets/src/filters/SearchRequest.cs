/*
 * The searched text is read from the view each time it is asked and never cached, and the view's
 * change event is relayed as this condition's own. Subclasses choose which texts of an item to
 * search.
 */
using System;

/// <summary>
/// A condition given by the text typed in a search field (iGUI's, or Unity UI's: SearchRequest5): set while the field is not empty.
/// </summary>
public abstract class SearchRequest<T> : FilterRequest<T>
{
	public event Action OnFilterValueChanged;

	private readonly FilterView view;
	private readonly Func<string> text;

	protected SearchRequest(SimpleFilterViewImpl view, int orderId = 0)
		: this(view, () => view.TextField.Value, orderId)
	{
	}

	protected SearchRequest(FilterView view, Func<string> text, int orderId)
	{
		this.view = view;
		this.text = text;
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
		// text() runs only when the view reports a non-empty field, so a view without a field
		// yields the empty string.
		get { return view == null || view.IsNullOrEmpty() ? string.Empty : text(); }
	}

	public bool IsActive
	{
		get { return !string.IsNullOrEmpty(StringRequest); }
	}

	public abstract bool MatchFilter(T item);

	/// <summary>Whether one of the texts holds the text searched for (any case).</summary>
	protected bool Holds(params string[] texts)
	{
		// Null texts are skipped; for example, "wall" matches "Exterior Wall". An empty search
		// text would match any non-null text, but FilterImpl asks only set conditions.
		foreach (var t in texts)
			if (t != null && t.ToLower().Contains(StringRequest.ToLower()))
				return true;
		return false;
	}
}
