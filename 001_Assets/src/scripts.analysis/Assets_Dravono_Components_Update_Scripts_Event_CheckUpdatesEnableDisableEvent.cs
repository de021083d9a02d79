/*
 * Switches update checking on or off; the flag defaults to false.
 */
using UnityEngine;

public class CheckUpdatesEnableDisableEvent : EventBase<CheckUpdatesEnableDisableEvent>
{
	//	false - disabled 
	public bool		enable;
}
