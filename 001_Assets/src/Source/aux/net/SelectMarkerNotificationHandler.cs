/*
 * Recognises push notifications whose info carries NotificationID 1 and turns them into a two-step
 * routing slip that opens the named project and then the named marker. The manager calls
 * AcceptNotification first and calls HandleNotification only after it returns true, yet
 * HandleNotification checks its input again on its own.
 */
using aux;
using LightWeightSaga;
using UnityEngine;
using System;

public class SelectMarkerNotificationHandler : PushNotificationHandler
{
    const int notificationID = 1;

    public override bool AcceptNotification(PushNotification notification)
    {
        Debug.Log(" AcceptNotification");
        if (notification == null || notification.NotificationInfo == null)
        {
            return false;
        }

        var info = notification.NotificationInfo;

        if (info.Contains("NotificationID"))
        {
            var idObj= info["NotificationID"];
            // Convert.ToInt32 accepts a boxed number or a numeric string such as "1"; a null value
            // gives 0, and a non-numeric string throws FormatException.
            int id = Convert.ToInt32(idObj);
            if (id == notificationID)
            {
                return true;
            }
        }
        return false;
        
    }

    public override void HandleNotification(PushNotification notification)
    {
        Debug.Log(" HandleNotification");
        if (notification == null || notification.NotificationInfo == null)
        {
            return;
        }

        var info = notification.NotificationInfo;

        if (!info.Contains("MarkerID"))
        {
            return;
        }

        var markerIdObj = info["MarkerID"];

        if (!info.Contains("ProjectID"))
        {
            return;
        }

        var projectIdObj = info["ProjectID"];

        // Convert.ToString turns a null value into an empty string, which the check below rejects.
        var projectId = Convert.ToString(projectIdObj);

        var markerId = Convert.ToString(markerIdObj);

        if (string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(markerId))
        {
            return;
        }

        // The project work item is listed before the marker work item, and each carries only the
        // id it needs under a lower-case key.
        var workItems = new WorkItem[]
        {
            new WorkItem(new WorkItemArguments(){{"projectid", projectId}}, new OpenProjectActivity()),
            new WorkItem(new WorkItemArguments(){{"markerid", markerId}}, new OpenMarkerActivity()),
        };

        var routingSlip = new RoutingSlip(workItems);

        Singleton<ActivityHost>.Instance.AddRoutingSlip(routingSlip);
    }
}
