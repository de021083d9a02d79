/*
 * Reports an application mode change with both the old and new values.
 */
using UnityEngine;

public class AppModeChanged : EventBase<AppModeChanged>
{
	public AppMode oldMode;
	public AppMode newMode;
}
