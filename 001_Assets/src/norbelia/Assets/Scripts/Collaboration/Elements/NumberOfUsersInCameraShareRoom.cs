/*
 * Counts the remote, non-editor users in the client's current room and pushes that count to
 * UserCountChanged listeners. Awake subscribes to the client's join, leave and sync-state events,
 * and each of them recomputes the count by walking the room's user map. A lost web connection
 * pushes zero instead.
 */
using System;
using amazon.lib;
using amazon.lib.Notifier;
using aux;
using UnityEngine;

public class NumberOfUsersInCameraShareRoom : MonoBehaviour
{
  /// <summary>
  /// Starts as an empty lambda so it can be invoked without a null check.
  /// </summary>
  public Action<int> UserCountChanged = (a) => { };

  /// <summary>
  /// Returns the number of users connected to the room, excluding the local user and editor users.
  /// </summary>
  public int UserCount
  {
    get
    {
      int counter = 0;

      // With no current room the count is zero, e.g. before joining.
      EvvirelRoom room = Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom;
      if (room == null)
        return counter;

      var container = room.Users;
      foreach (var user in container)
      {
        if (user.Value == null)
          continue;

        if (user.Value.IsLocal)
          continue;
        if (Singleton<collaboration.CollaborationManager>.Instance.IsEditorUser(user.Value))
          continue;

        counter++;
      }

      return counter;
    }
  }

  private void Awake()
  {
    Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += OnUserCountChanged;
    Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += OnUserCountChanged;
    Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates += OnUserCountChanged;

    Web.OnConnectionLost += ConnectionLost;
  }

  void Start()
  {
  }

  /// <summary>
  /// Handles the sync-state event, which passes no user.
  /// </summary>
  private void OnUserCountChanged()
  {
    UserCountChanged(UserCount);
  }
  /// <summary>
  /// Handles join and leave, which pass a user; the user is ignored because the whole room is
  /// recounted.
  /// </summary>
  private void OnUserCountChanged(NetworkUser user)
  {
    UserCountChanged(UserCount);
  }

  void ConnectionLost()
  {
    UserCountChanged(0);
  }
}
