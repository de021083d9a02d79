/*
 * Creates user-list items for the current room from a prefab and raises notifications about remote
 * users. Loading or unloading a project and users joining or leaving set Dirty. BuildList, run as
 * a coroutine, only rebuilds while Dirty is set and clears it when done. AddUser creates a single
 * item and queues its user, so the next sync-state event can show a user-online notification. Item
 * state changes are routed to SendNotification, which reports users who start another session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using UnityEngine;

namespace collaboration
{
  public class ListOfUsersBuilder : MonoBehaviour
  {
    public ui.common.TextureAnimation progressAnimation;
    private iGUI.iGUIElement progressAnimationHolder;

    public GameObject userPrefab;

    /// <summary>
    /// Users queued by AddUser for the next sync-state event; emptied after every such event
    /// whether or not a notification was sent.
    /// </summary>
    private List<amazon.lib.Notifier.NetworkUser> listOfAddedUsersForNotificationSending = new List<amazon.lib.Notifier.NetworkUser>();

    public event Action<bool> DirtyChanged;
    /// <summary>
    /// Starts true so the first BuildList call actually builds.
    /// </summary>
    private bool _dirty = true;
    public bool Dirty { get { return _dirty; } 
      private set
      {
        // Setting the same value returns early, so DirtyChanged fires only on real transitions.
        if (_dirty == value)
          return;
        
        _dirty = value;

        if (DirtyChanged != null)
          DirtyChanged(_dirty);
      } 
    }

    void Awake()
    {
      Singleton<ProjectOpener>.Instance.AfterLoad += (project) => { Dirty = true;  };
      Singleton<ProjectOpener>.Instance.BeforeUnload += (project, onApplicatioQuit) => { Dirty = true; };

      Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += (user) =>
      {
        Dirty = true;
      };
      Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += (user) =>
      {
        Dirty = true;
      };
      Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates += OnNetworkUserSyncStates;

      if (progressAnimation != null)
        progressAnimationHolder = progressAnimation.GetComponent<iGUI.iGUIElement>();

      // Without progressAnimation the holder stays null, and Unity's object check skips disabling
      // it.
      if (progressAnimationHolder)
        progressAnimationHolder.setEnabled(false);
    }

    private void OnNetworkUserSyncStates()
    {
      foreach (var item in listOfAddedUsersForNotificationSending)
      {
        // A user is announced only if its camera-share state is Free when the sync arrives and it
        // is not an editor user; users already in a session stay silent.
        if (item.CameraShare_State == amazon.lib.Notifier.NetworkUser.CameraShareState.Free &&
            !Singleton<CollaborationManager>.Instance.IsEditorUser(item))
        {
          NotificationModel notification = Singleton<NotificationBuilder>.Instance.BuildUserOnlineNotification(item);
          Singleton<notifications.NotificationViewer>.Instance.AddNotification(notification);
        }
      }
      listOfAddedUsersForNotificationSending.Clear();
    }

    public bool AddUser(amazon.lib.Notifier.NetworkUser user, Action<CollaborationUserElement2> actionOnTheItem)
    {
      // Rejects null or local users and a missing callback before any prefab is instantiated.
      if (user == null || user.IsLocal || actionOnTheItem == null)
        return false;

      CollaborationUserElement2 item = CreateItem<CollaborationUserElement2>(userPrefab);
      if (item == null)
        return false;

      // Subscribed before Initialize, so any StateChanged raised during initialization also
      // reaches SendNotification.
      item.StateChanged += SendNotification;

      item.Initialize(user);
      listOfAddedUsersForNotificationSending.Add(user);
      actionOnTheItem(item);

      return true;
    }

    /// <summary>
    /// Notifies only when the user is now InSession and the item moved from Free into an
    /// AnotherSession state, e.g. Free to AnotherSessionUser notifies, while AnotherSessionUser to
    /// AnotherSessionAdminBuzy does not.
    /// </summary>
    void SendNotification(CollaborationUserElement2.StateEnum previousState, CollaborationUserElement2.StateEnum state, amazon.lib.Notifier.NetworkUser user)
    {
      if (user.CameraShare_State != amazon.lib.Notifier.NetworkUser.CameraShareState.InSession)
        return;
      if (previousState != CollaborationUserElement2.StateEnum.Free)
        return;
      
      if (state == CollaborationUserElement2.StateEnum.AnotherSessionAdminFree ||
          state == CollaborationUserElement2.StateEnum.AnotherSessionUser ||
          state == CollaborationUserElement2.StateEnum.AnotherSessionAdminBuzy)
      {
        NotificationModel notification = Singleton<NotificationBuilder>.Instance.BuildUserStartedNewSessionNotification(user);
        Singleton<notifications.NotificationViewer>.Instance.AddNotification(notification);
      }
    }

    public IEnumerator BuildList(Action<CollaborationUserElement2> actionOnTheItem, Action finishAction)
    {
      // Each early exit skips finishAction, so it runs only after a full build.
      if (actionOnTheItem == null)
        yield break;
      if (Dirty == false)
        yield break;

      // The client must exist and report IsReady before its room is read.
      var room = (Singleton<NetworkControl>.Instance.Client != null && Singleton<NetworkControl>.Instance.Client.IsReady) ? Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom : null;
      if (room == null)
        yield break;

      DebugConsole.Log("There are {0} users connected to project: {1}", room.UserCount, room.Name);
      
      // The loop below never yields, so the progress indicator is started and stopped within the
      // same frame.
      ActivateProgressIndicator();

      var container = room.Users;
      foreach (var user in container)
      {
        if (user.Value == null)
          continue;

        if (user.Value.IsLocal)
          continue;
        if (Singleton<CollaborationManager>.Instance.IsEditorUser(user.Value))
          continue;

        GameObject prefab = userPrefab;
        CollaborationUserElement2 item = CreateItem<CollaborationUserElement2>(prefab);
        if (item == null)
          continue;

        // Unlike AddUser, items built here are not subscribed to StateChanged and are not queued
        // for online notifications.
        item.Initialize(user.Value);
        actionOnTheItem(item);
      }

      if (finishAction != null)
        finishAction();

      // Dirty is cleared only after every item has been handed to actionOnTheItem.
      Dirty = false;
      DeactivateProgressIndicator();
    }

    /// <summary>
    /// Returns null when the instantiated prefab has no T component.
    /// </summary>
    private T CreateItem<T>(GameObject original) where T : Component
    {
      GameObject go = Instantiate(original);
      if (go == null)
        return null;

      return go.GetComponent<T>();
    }

    private void ActivateProgressIndicator()
    {
      // Guards only on progressAnimation and relies on Awake having found the holder on the same
      // object.
      if (!progressAnimation)
        return;

      progressAnimationHolder.enabled = true;
      progressAnimation.Play();
    }

    private void DeactivateProgressIndicator()
    {
      if (!progressAnimation)
        return;

      progressAnimation.Stop();
      progressAnimationHolder.enabled = false;
    }
  }
}
