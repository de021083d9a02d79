/*
 * Creates notification models from prefabs. Each camera-share builder instantiates
 * cameraShareUserElement, initializes it with a user, a state and a status text, and wraps it in a
 * NotificationModel. That model closes on either click, so the row leaves the viewer after any
 * interaction. The viewpoint builder does the same with the serialized NewViewPointNotification
 * prefab. Returned models are not shown yet; the caller passes them on, as
 * NotificationViewer.AddNotification does.
 */
using UnityEngine;
using amazon.lib.Notifier;
using aux;
using iGUI;

public partial class NotificationBuilder : MonoBehaviour
{
    public GameObject cameraShareUserElement;
    [SerializeField]
    NewViewPointNotification viewpointNotification;

    public NotificationModel BuildRequestControlNotification(NetworkUser user)
    {
        var userNotification = GenerateCollUserElement();

        // HaveSentRequestToSwap enables the action element whose click accepts the requested swap.
        userNotification.Initialize(user, CameraShareNotification.StateEnum.HaveSentRequestToSwap, UserText.RequestingControl);

        var notificationModel = new NotificationModel(userNotification);

        // Both clicks close the model, and the viewer uses the model's OnClose to remove it.
        userNotification.OnWholeElementClick += notificationModel.Close;
        userNotification.OnSelectorClick += notificationModel.Close;

        return notificationModel;
    }

    public NotificationModel BuildUserOnlineNotification(NetworkUser user)
    {
        var userNotification = GenerateCollUserElement();

        // The Free state makes the action element send this user a join request.
        userNotification.Initialize(user, CameraShareNotification.StateEnum.Free, UserText.IsOnline);
        userNotification.textLabel.Value = user.FirstName + " " + user.LastName;

        var notificationModel = new NotificationModel(userNotification);

        userNotification.OnWholeElementClick += notificationModel.Close;
        userNotification.OnSelectorClick += notificationModel.Close;

        return notificationModel;
    }

    public NotificationModel BuildUserStartedNewSessionNotification(NetworkUser user)
    {
        var userNotification = GenerateCollUserElement();

        // AnotherSessionUser makes the action element join this user's session master.
        userNotification.Initialize(user, CameraShareNotification.StateEnum.AnotherSessionUser, UserText.StartedNewSession);
        userNotification.textLabel.Value = user.FirstName + " " + user.LastName;

        var notificationModel = new NotificationModel(userNotification);

        userNotification.OnWholeElementClick += notificationModel.Close;
        userNotification.OnSelectorClick += notificationModel.Close;

        return notificationModel;
    }

    public NotificationModel BuildUserQuitSessionNotification(NetworkUser user)
    {
        var userNotification = GenerateCollUserElement();

        // The Empty state has no action, so a click only closes the notification.
        userNotification.Initialize(user, CameraShareNotification.StateEnum.Empty, UserText.QuitTheSession);
        userNotification.textLabel.Value = user.FirstName + " " + user.LastName;

        var notificationModel = new NotificationModel(userNotification);

        userNotification.OnWholeElementClick += notificationModel.Close;
        userNotification.OnSelectorClick += notificationModel.Close;

        return notificationModel;
    }

    public NotificationModel BuildNewViewPointNotification(string name)
    {
        var viewpointElement = CreateItem<NewViewPointNotification>(viewpointNotification.gameObject);
        viewpointElement.SetText(name);

        var notificationModel = new NotificationModel(viewpointElement);

        viewpointElement.wholeElementClicked += notificationModel.Close;
        viewpointElement.actionClicked += notificationModel.Close;

        return notificationModel;
    }

    CameraShareNotification GenerateCollUserElement()
    {
        // Returns null when no prefab is assigned or when the clone lacks a
        // CameraShareNotification.
        if(cameraShareUserElement == null)
        {
            return null;
        }

        var controlRequestElement = CreateItem<CameraShareNotification>(cameraShareUserElement);

        if(controlRequestElement == null)
        {
            return null;
        }

        return controlRequestElement;
    }

    T CreateItem<T>(GameObject original) where T : Component
    {
        // Clones the whole prefab object and returns its T component, or null when the clone has
        // none.
        GameObject viewpointObj = Instantiate(original) as GameObject;
        if (viewpointObj == null)
        {
            return null;
        }
        return viewpointObj.GetComponent<T>();
    }
}
