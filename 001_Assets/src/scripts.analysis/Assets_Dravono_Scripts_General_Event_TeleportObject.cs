/*
 * Asks to move objectToTeleport to the teleportTarget object's location.
 */
using UnityEngine;

public class TeleportObject : EventBase<TeleportObject>
{
	public GameObject objectToTeleport;
	public GameObject teleportTarget;
}
