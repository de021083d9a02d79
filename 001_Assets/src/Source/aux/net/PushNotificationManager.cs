/*
 * Routes push notifications from listener components to handlers. On Start it registers the
 * handler list, then subscribes HandleNotification to every PushNotificationListener on the same
 * GameObject, so listeners must be attached before Start runs. Each incoming notification is
 * offered to the handlers in registration order, and only the first one that accepts it handles
 * it.
 */
using UnityEngine;
using amazon.lib.Notifier;

public class PushNotificationManager : MonoBehaviour
{
    private PushNotificationListener[] notificationListeners;
	private readonly System.Collections.Generic.List<PushNotificationHandler> notificationHandlers = new System.Collections.Generic.List<PushNotificationHandler>();

	void Start()
	{
        Debug.Log(" IosNotificationListener Start");
		// Add all custom notification handlers here
		notificationHandlers.Add(new SelectMarkerNotificationHandler());

        notificationListeners = GetComponents<PushNotificationListener>();
        if (notificationListeners == null || notificationListeners.Length == 0)
        {
            return;
        }
        Debug.Log(" notificationListeners init");
        foreach (var listener in notificationListeners)
        {
            if (listener != null)
            {
                listener.OnNotificationReceived += HandleNotification;
            }
        }

	}

	void HandleNotification(PushNotification notification)
	{
        Debug.Log("Notification Received");
		foreach (var handler in notificationHandlers)
		{
            if(handler != null && handler.AcceptNotification(notification))
            {
                handler.HandleNotification(notification);
                break;
            }
		}
	}

}
