/*
 * Asks to move an object to a target given by its Guid.
 */
using System;
using UnityEngine;

public class TeleportToInformationObject : EventBase<TeleportToInformationObject>
{
	public GameObject objectToTeleport;
	public System.Guid teleportTargetId;
}
