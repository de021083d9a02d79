/*
 * Carries a push notification's info dictionary; SetInfo replaces it wholesale.
 */
using System.Collections;

public class PushNotification  {

	public System.Collections.IDictionary NotificationInfo {get; private set;}

	public void SetInfo ( System.Collections.IDictionary info){
		NotificationInfo = info;
	}

}
