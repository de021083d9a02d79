/*
 * Runs the follower-side camera-share panel: the master's name and avatar, a session timer, a
 * request-to-swap button and an end-session button. Visibility follows the feature state: the
 * panel is shown only on the observer screen, and a switch to a message box leaves it as it is.
 * EndSession acts only while the panel is visible. It breaks from the master and reverts out of
 * the observer screen. It is reached from the button, loss of the web connection or room
 * readiness, any local state other than Slave, a missing master, and resume from pause.
 */
using System;
using System.Collections;
using amazon.lib.Notifier;
using application.logic;
using Collaboration;
using iGUI;
using ui.common;
using ui.screens;
using ui.text;
using UnityEngine;
using vim;
using UserInfo = vim.UserInfo;
using aux;

namespace collaboration
{
  [RequireComponent(typeof(iGUIElement))]
  public class iGUICollaborationUserPanelWindow : PanelChild
  {
    public Texture2D defaultAvatarImage;
    public TextureAnimation progressAnimation;
    private iGUI.iGUIElement progressAnimationHolder;
    public Action<bool> onVisibilityChanged = (a) => { };

    public iGUIImage avatar;
    public TextControl firstName;
    public TextControl lastName;

    public ToggleButton sendRequestToSwapButton;
    public Element timerLabel;
    public Element endSessionButton;

    /// <summary>
    /// Blocks repeat swap requests until a cancel answer, a visibility change or
    /// ReturnButtonsToOriginalState clears it.
    /// </summary>
    private bool haveAlreadySentSwapRequest;
    /// <summary>
    /// Non-null while an avatar lookup runs, so RefreshAdminInfo starts at most one at a time.
    /// </summary>
    private Coroutine getUserInfoCoroutine = null;

    /// <summary>
    /// Hiding resets the buttons and refreshes the admin info. Showing only stops the progress
    /// indicator. Either way the swap flag is cleared.
    /// </summary>
    void OnVisibilityChanged(bool state)
    {
      if (!state)
      {
        ReturnButtonsToOriginalState();
        RefreshAdminInfo();
      }
      else
        DeactivateProgressIndicator();

      haveAlreadySentSwapRequest = false;
    }

    protected override void Awake()
    {
      base.Awake();

      amazon.lib.Web.OnConnectionChanged += OnWebConnectionChanged;
      amazon.lib.Notifier.NetworkBaseClient.Instance.OnRoomReadyLost += () => OnWebConnectionChanged(false);

      Holder.enableCallback += (e) => OnVisibilityChanged(true);
      Holder.disableCallback += (e) => OnVisibilityChanged(false);
      
      Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerSwap_Cancel += (user) => { ReturnButtonsToOriginalState(); };
      // A master change refreshes the name and avatar, or ends the session when no master is left.
      Singleton<NetworkControl>.Instance.Client.CameraShare_MasterChanged += (oldMaster, newMaster) => { RefreshAdminInfo(); };
      Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State += LocalUserStateChanged;

      if (sendRequestToSwapButton != null)
        sendRequestToSwapButton.clickCallback += SendRequestToSwap;
      if (endSessionButton != null)
        endSessionButton.clickCallback += EndSession;

      Singleton<FeaturesController>.Instance.CurrentStateChanged +=
        (ScreensEnum from, ScreensEnum to) =>
          {
            if (to == ScreensEnum.MEASSAGE_BOX)
              return;

            // Any state other than the observer screen hides the panel.
            Visible = to == ScreensEnum.OBSERVER_SCREEN;
          };

      if (progressAnimation != null)
        progressAnimationHolder = progressAnimation.GetComponent<iGUI.iGUIElement>();

      if (progressAnimationHolder)
        progressAnimationHolder.setEnabled(false);
    }

    void GoingToSleepMode(object sender, EventArgs e)
    {
      EndSession();
    }
    /// <summary>
    /// Unity passes false when the application resumes, so the session ends on return from pause.
    /// </summary>
    void OnApplicationPause(bool state)
    {
      if (!state)
        EndSession();
    }
    void OnWebConnectionChanged(bool state)
    {
      if (!state)
        EndSession();
    }

    private void ActivateProgressIndicator()
    {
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

    void LocalUserStateChanged(NetworkUser.CameraShareState state)
    {
      // Only the Slave state keeps the follower session going.
      if (Visible && state != NetworkUser.CameraShareState.Slave)
        EndSession();
    }

    int lastMagor = -1;
    int lastMinor = -1;
    void Update()
    {
      if (timerLabel == null || !Visible)
        return;

      // Unlike the admin panel, there are no null guards here; a client and local user must exist
      // while the panel is visible.
      TimeSpan singleSessionLength = (Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_SessionStartup - DateTime.UtcNow).Duration();

      // Same layout as the admin timer: minutes:seconds under an hour, hours:minutes from an hour
      // on, e.g. 1h05m30s shows 01:05.
      int minor = singleSessionLength.Hours > 0 ? singleSessionLength.Hours : singleSessionLength.Minutes;
      int magor = singleSessionLength.Hours > 0 ? singleSessionLength.Minutes : singleSessionLength.Seconds;
      if (lastMagor != minor || lastMinor != magor)
      {
        lastMagor = minor;
        lastMinor = magor;

        timerLabel.label.text = String.Format("{0:00}:{1:00}", minor, magor);
      }
    }

    private void EndSession()
    {
      if (Visible)
      {
        DeactivateProgressIndicator();

        // The break request names the current master. The revert runs only if the observer screen
        // is still current, so a state already changed is not reverted again.
        Singleton<NetworkControl>.Instance.Client.OpCameraShare_BreakFromMaster(Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_Master);
        if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.OBSERVER_SCREEN)
          Singleton<FeaturesController>.Instance.RevertState();
      }
    }

    private void SendRequestToSwap()
    {
      if (haveAlreadySentSwapRequest)
        return;

      // Set before the request goes out, so a second click during the round trip is ignored.
      haveAlreadySentSwapRequest = true;

      ActivateProgressIndicator();
      sendRequestToSwapButton.Toggle();

      Singleton<NetworkControl>.Instance.Client.OpCameraShare_Request_Swap(Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_Master);
    }

    private void ReturnButtonsToOriginalState()
    {
      // With no button assigned this returns early, leaving the flag and the progress indicator
      // unchanged.
      if (sendRequestToSwapButton == null)
        return;

      sendRequestToSwapButton.CurrentState = 0;

      haveAlreadySentSwapRequest = false;
      DeactivateProgressIndicator();
    }

    private void RefreshAdminInfo()
    {
      NetworkUser master = Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_Master;
      if (master == null)
      {
        // With no master the follower session cannot continue, so it ends; this does nothing while
        // hidden.
        EndSession();
        return;
      }

      if (firstName != null)
        firstName.Value = master.FirstName;
      if (lastName != null)
        lastName.Value = master.LastName;

      // The names always update. The avatar lookup is skipped while one is running or when no
      // avatar image is assigned.
      if (getUserInfoCoroutine != null || avatar == null)
        return;

      IEnumerator routine = Singleton<RevisionControl>.Instance.GetUserInfo(master.UserId, (info) =>
      {
        RefreshAvatar(info);
        // Clearing the handle in the callback allows the next refresh to start a new lookup.
        getUserInfoCoroutine = null;
      });
      getUserInfoCoroutine = StartCoroutine(routine);
    }

    private void RefreshAvatar(UserInfo info)
    {
      if (info == null || avatar == null)
        return;

      ProjectHelper.RequestToDownloadImage(info.AvatarUrl, true, FilterMode.Bilinear, (texture) =>
      {
        TextureCache.RefreshGameObjectTexture(avatar, texture, defaultAvatarImage);
      });
    }

    void OnDestroy()
    {
      TextureCache.UnuseTexture(avatar);
    }

    public override void Minimize()
    {
      
    }

    public override void Open()
    {
      
    }
  }
}
