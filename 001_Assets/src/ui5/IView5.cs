/// <summary>A row view of a reusable list (Unity UI or iGUI): placed by the list at a distance from the top.</summary>
public interface IView5
{
	/// <summary>Moves the view to <paramref name="y"/> below the top of the list content.</summary>
	void Repaint(float y);
}
