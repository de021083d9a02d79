/*
 * Reports an application state change with both the old and new values.
 */
using UnityEngine;

public class AppStateChanged : EventBase<AppStateChanged>
{
	public AppState oldState;
	public AppState newState;
}
