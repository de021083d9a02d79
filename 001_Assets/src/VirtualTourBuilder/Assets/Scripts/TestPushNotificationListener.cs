/*
 * Builds a notification with string info values and raises it synchronously to every
 * OnNotificationReceived subscriber.
 */
using System.Collections.Generic;
using UnityEngine;

public class TestPushNotificationListener : PushNotificationListener {
	public void CreateMarkerChangedNotification (string projectID, string markerID) {
		//create notification dictionary
		PushNotification pNotification = new PushNotification();

		Dictionary<string, string> fooInfo = new Dictionary<string, string>();

        // Values are strings, so handlers convert them, as Convert.ToInt32 does for
        // NotificationID.
        fooInfo["NotificationID"] = "0";
        fooInfo["alert"] = "Marker changed by Test";

        pNotification.SetInfo(fooInfo);

        OnNotificationReceived(pNotification);
	}
}
