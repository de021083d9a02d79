/*
 * Chooses where screenshots are saved, the current project folder by default.
 */
using UnityEngine;

public class SetScreenshotFolder : EventBase<SetScreenshotFolder>
{
	public PathMacroNames eWhereSave = PathMacroNames.CurrentProjectFolder;
}
