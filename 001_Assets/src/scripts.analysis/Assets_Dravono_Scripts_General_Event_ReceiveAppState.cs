/*
 * Asks for the current application state through the callback field.
 */
using UnityEngine;

public class ReceiveAppState : EventBase<ReceiveAppState>
{
	public delegate void ReceiveAppStateCallback(AppState currentState);
	public ReceiveAppStateCallback callback;
}
