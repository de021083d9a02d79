/// <summary>
/// Check is there enough space on disk.
/// </summary>
public class UpdateEnableEvent : EventBase<UpdateEnableEvent>
{
	// True if space on disk is enough, false if there is not.
	public bool		_bEnable;
}

/// <summary>
/// Show and hide update dialog.
/// </summary>
public class ShowUpdateDialogEvent : EventBase<ShowUpdateDialogEvent>
{
	// It chose appearance or disappearance of the update dialog.
	public bool		showWindow;
}
