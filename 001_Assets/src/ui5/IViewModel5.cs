using UnityEngine;

/// <summary>The model of one list row: holds a view only while the row is in sight, takes one from the pool when it comes in sight.</summary>
public interface IViewModel5<V>
	where V : Component, IView5
{
	/// <summary>A filtered row takes no place in the list.</summary>
	bool isFiltered { get; set; }

	/// <summary>Gives its view back to the pool (the row left the sight).</summary>
	void Release();

	/// <summary>Shows the row at <paramref name="y"/>, with a copy of <paramref name="prefab"/> under <paramref name="parent"/> if it has no view yet.</summary>
	void Repaint(V prefab, Transform parent, float y);
}
