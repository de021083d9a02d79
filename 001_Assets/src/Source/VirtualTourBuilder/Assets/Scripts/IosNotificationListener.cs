/*
 * Adds nothing to PushNotificationListener; everything comes from the inherited delegate.
 */
using UnityEngine;

public class IosNotificationListener : PushNotificationListener {

}
