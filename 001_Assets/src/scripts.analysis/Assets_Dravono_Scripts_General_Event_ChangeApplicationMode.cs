/*
 * Requests that the application switch to the mode given in neededMode.
 */
using UnityEngine;

public class ChangeAppMode : EventBase<ChangeAppMode>
{
	public AppMode neededMode;
}
