/*
 * Payload-free request for a server update check.
 */
using UnityEngine;

public class CheckUpdatesEvent : EventBase<CheckUpdatesEvent>
{
	// Check for updates on server
}
