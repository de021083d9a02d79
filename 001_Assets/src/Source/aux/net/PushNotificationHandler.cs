/*
 * Base for the handlers the notification manager offers each push notification: AcceptNotification
 * decides whether to take it, and HandleNotification acts on it.
 */
using LightWeightSaga;

public abstract class PushNotificationHandler
{
	// checks if this notification can be handled by this handler
	public abstract bool AcceptNotification(PushNotification notification);

	// handles the push notification
	public abstract void HandleNotification(PushNotification notification);
}
