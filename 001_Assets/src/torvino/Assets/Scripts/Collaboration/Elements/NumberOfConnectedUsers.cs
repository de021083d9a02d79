/*
 * Keeps the admin panel's follower figure current for a local admin. It recomputes the figure on
 * user join and leave, sync states, swap requests and cancels, swap answers, and local
 * camera-share state changes.
 */
using UnityEngine;
using aux;
using amazon.lib.Notifier;
using iGUI;

public class NumberOfConnectedUsers : MonoBehaviour
{
  private void Awake()
  {
    Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates += UpdateFollowersCount;
    Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += (a) => UpdateFollowersCount();
    Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += (a) => UpdateFollowersCount();
    Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap += (a) => UpdateFollowersCount();
    Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap_Cancel += (a) => UpdateFollowersCount();
    Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerSwap_Ok += (a) => UpdateFollowersCount();
    Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerSwap_Cancel += (a) => UpdateFollowersCount();
    Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State += (a) => UpdateFollowersCount();
  }

  private void UpdateFollowersCount()
  {
    // Non-admins never touch the admin panel.
    if (!collaboration.CollaborationManager.LocalUserIsAdmin)
      return;

    // Pending swap requests take priority over followers: with 2 requests and 5 slaves the panel
    // shows 2, and with 0 requests it shows 5.
    bool doWeHaveSwapRequests = collaboration.CollaborationManager.LocalUserIsAdmin && Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_SwapRequests > 0;
    int followers = doWeHaveSwapRequests ? Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_SwapRequests : Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_Slaves;

    Singleton<collaboration.iGUICollaborationAdminPanelWindow>.Instance.UpdateFollowersCount(followers);
  }
}
