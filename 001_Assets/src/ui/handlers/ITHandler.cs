/// <summary>
/// A screen that hosts the issue tracker (the 3D scene, a sheet's full view): the tracker tells it what the user
/// did and asks it to change its view.
/// </summary>
public interface ITHandler
{
	bool IsFullscreen { get; }

	void SubscribeForIssueTracker();

	void UnsubscribeFromIssueTracker();

	void CloseIssueTracker();

	/// <summary>
	/// Switches the host between full-screen and normal layouts, which IsFullscreen reports, and
	/// hands enableLoading on unchanged.
	/// </summary>
	void ShowFullScreenView(bool enableLoading);

	void ShowNormalView(bool enableLoading);

	void HandleIssueModeClicked(ToggleIssueModes.Mode mode);

	void HandleOnCreateNewIssue();

	void HandleSelectedMarkerChanged(MarkerElement2 marker);

	/// <summary>
	/// Takes no argument, unlike HandleSelectedMarkerChanged, so the host must read the current
	/// markup selection itself.
	/// </summary>
	void HandleSelectedMarkupChanged();
}
