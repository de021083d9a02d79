/*
 * Requests that the application switch to the state given in neededState.
 */
using UnityEngine;

public class ChangeAppState : EventBase<ChangeAppState>
{
	public AppState neededState;
}
