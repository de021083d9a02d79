/*
 * Asks context-button handlers to show or hide the buttons.
 */
using UnityEngine;

public class ShowContextButtons : EventBase<ShowContextButtons>
{
	public bool show;
}
