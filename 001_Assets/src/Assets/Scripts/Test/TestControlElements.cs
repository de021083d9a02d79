/*
 * Test harness that wires four UI elements to demo actions. Three of them build a sample network
 * user, turn it into a request-control, user-online or new-session notification through the
 * singleton NotificationBuilder, and push it to notifViewer. The fourth flips a local flag and
 * applies it as the visibility of the collaboration admin panel window.
 */
using UnityEngine;
using ui.common;

public class TestControlElements : MonoBehaviour
{
    public Element RequestControl;
    public Element RequestOnline;
    public Element RequestNewSession;
    public Element ShowAdminPanel;

    public ui.common.Screen CameraShareScreen;
    public GameObject cameraShareUserElement;

    public notifications.NotificationViewer notifViewer;

    /// <summary>
    /// Starts true, so the first click on ShowAdminPanel hides the admin panel window.
    /// </summary>
    bool showAdminPanel = true;

    void Start ()
    {
        RequestControl.clickCallback += OnRequestControl;
        RequestOnline.clickCallback += OnRequestOnline;
        RequestNewSession.clickCallback += OnRequestNewSession;
        ShowAdminPanel.clickCallback += OnShowAdminPanel;
	}

    void OnRequestControl()
    {
        // Each handler uses a different numeric id string, so the three sample notifications come
        // from distinct users.
        amazon.lib.Notifier.NetworkUser user = new amazon.lib.Notifier.NetworkUser(2.ToString(), "Alex", "Smith ", null, null);
        NotificationModel model = aux.Singleton<NotificationBuilder>.Instance.BuildRequestControlNotification(user);
        notifViewer.AddNotification(model);
    }

    void OnRequestOnline()
    {
        amazon.lib.Notifier.NetworkUser user = new amazon.lib.Notifier.NetworkUser(3.ToString(), "Alex", "Jones ", null, null);
        NotificationModel model = aux.Singleton<NotificationBuilder>.Instance.BuildUserOnlineNotification(user);
        notifViewer.AddNotification(model);
    }

    void OnRequestNewSession()
    {
        amazon.lib.Notifier.NetworkUser user = new amazon.lib.Notifier.NetworkUser(0.ToString(), "Alex", "Brown ", null, null);
        NotificationModel model = aux.Singleton<NotificationBuilder>.Instance.BuildUserStartedNewSessionNotification(user);
        notifViewer.AddNotification(model);
    }

    void OnShowAdminPanel()
    {
        showAdminPanel = !showAdminPanel;
        aux.Singleton<collaboration.iGUICollaborationAdminPanelWindow>.Instance.Visible = showAdminPanel;
    }
}
