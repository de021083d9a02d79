/*
 * Values follow declared order: Passive 0, Highlighted 1, Selected 2, Error 3.
 */
namespace ui
{
	/// <summary>
	/// The style states of multistate elements, the values their CurrentState takes (0 off, 1 on, ...).
	/// </summary>
	public enum StyleState
	{
		Passive,
		Highlighted,
		Selected,
		Error
	}
}
