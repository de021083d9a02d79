/// <summary>The crosshair the Igloo mode draws in the middle of the view (hidden while a screenshot is taken).</summary>
public partial class ViewerIglooControllerBridge
{
	/// <summary>
	/// Starts true, so the crosshair shows until ToggleCrosshair(false) is called.
	/// </summary>
	public bool CrosshairVisible { get; private set; } = true;

	public void ToggleCrosshair(bool visible)
	{
		CrosshairVisible = visible;
	}
}
