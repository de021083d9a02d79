/*
 * Base listener; the delegate starts empty, so raising it needs no null check.
 */
using UnityEngine;
using System;

public abstract class PushNotificationListener : MonoBehaviour {

	public Action<PushNotification> OnNotificationReceived = delegate{};
}
