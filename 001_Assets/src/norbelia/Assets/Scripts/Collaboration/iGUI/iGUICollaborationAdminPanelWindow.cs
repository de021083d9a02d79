/*
 * Runs the camera-share admin panel: a session timer, end-session and open-list buttons, a
 * follower count and a request-control indicator. Awake wires the button callbacks, ends the
 * session before a project unloads, and routes the holder's enable and disable into
 * onVisibilityChanged, where hiding clears the indicator. Update rewrites the timer only when the
 * shown pair of numbers changes. EndSession does nothing while the panel is hidden. Otherwise it
 * breaks mastership, closes the panel and records the session length as a statistic.
 */
using System;
using amazon.lib.Notifier;
using application.logic;
using Collaboration;
using ui.common;
using ui.screens;
using UnityEngine;
using aux;
using System.Collections.Generic;

namespace collaboration
{
  public class iGUICollaborationAdminPanelWindow : PanelChild
  {
    [SerializeField]
    private Element timerLabel;

    [SerializeField]
    private Element endSessionButton;

    [SerializeField]
    private Element openCameraShareRightPanel;


    [SerializeField]
    private Element followersLabel;

    [SerializeField]
    private Element cameraShareRequestControlNotif;

    public event Action<bool> onVisibilityChanged;

    /// <summary>
    /// Last pair written to the timer: lastMagor holds the left number, lastMinor the right. The -1
    /// values force the first Update to write the label.
    /// </summary>
    private int lastMagor = -1;
    private int lastMinor = -1;

    protected override void Awake()
    {
      base.Awake();

      if (endSessionButton != null)
        endSessionButton.clickCallback += EndSession;
      
      if (openCameraShareRightPanel != null)
        openCameraShareRightPanel.clickCallback += OpenCameraShareRightPanel;

      Singleton<ProjectOpener>.Instance.BeforeUnload += (project, onApplicatioQuit) => { EndSession(); };
      onVisibilityChanged += (visible) =>
      {
        if (!visible)
          SetRequestControlStatus(false);
      };
      // onVisibilityChanged cannot be null here because a handler was added just above.
      Holder.enableCallback += (e) => onVisibilityChanged(true);
      Holder.disableCallback += (e) => onVisibilityChanged(false);

      SetRequestControlStatus(false);
    }

    void Update()
    {
      if (timerLabel == null || !Visible)
        return;
      
      if (Singleton<NetworkControl>.Instance == null || Singleton<NetworkControl>.Instance.Client == null || Singleton<NetworkControl>.Instance.Client.LocalUser == null)
        return;
      
      // Duration makes the elapsed time positive whichever of the two times is later.
      TimeSpan singleSessionLength = (Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_SessionStartup - DateTime.UtcNow).Duration();

      // Under an hour the timer shows minutes:seconds, and from one hour on it shows
      // hours:minutes, e.g. 12m07s gives 12:07 and 1h05m30s gives 01:05. Whole days are dropped by
      // Hours.
      int minor = singleSessionLength.Hours > 0 ? singleSessionLength.Hours : singleSessionLength.Minutes;
      int magor = singleSessionLength.Hours > 0 ? singleSessionLength.Minutes : singleSessionLength.Seconds;
      if (lastMagor != minor || lastMinor != magor)
      {
        lastMagor = minor;
        lastMinor = magor;

        timerLabel.Title = String.Format("{0:00}:{1:00}", minor, magor);
      }
    }

    private void EndSession()
    {
      if (Visible)
      {
        if (Singleton<NetworkControl>.Instance != null)
          Singleton<NetworkControl>.Instance.Client.OpCameraShare_BreakMaster();

        FireClosed();

        TimeSpan ss = Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_SessionStartup - DateTime.UtcNow;
        TimeSpan singleSessionLength = ss.Duration().Duration();
        // The length is sent as TotalSeconds in its default string form under the session_duration
        // key.
        Dictionary< string, string > session_duration = new Dictionary< string, string > () { { "session_duration", singleSessionLength.TotalSeconds.ToString() } };
        Statistics.AddStat( vim.StatActionType.CameraShareEnd, session_duration  );
      }
    }

    private void OpenCameraShareRightPanel()
    {
      // The user list cannot be opened while section cut or the ruler is active.
      if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SECTION_CUT ||
          Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.RULER_SCREEN)
        return;

      // The first click puts the user list into the right panel, and later clicks toggle its
      // minimized state.
      if (Singleton<RightPanel>.Instance.Child != Singleton<CollaborationListOfUsers>.Instance)
        Singleton<RightPanel>.Instance.Child = Singleton<CollaborationListOfUsers>.Instance;
      else
        Singleton<RightPanel>.Instance.Minimized = !Singleton<RightPanel>.Instance.Minimized;
    }

    public void UpdateFollowersCount(int followers)
    {
      // Counts above 99 show "*" instead of the formatted text.
      string title = followers > 99 ? "*" : string.Format(aux.UserText.Followers, followers);

      if (followersLabel != null)
        followersLabel.Title = title;
    }

    public void SetRequestControlStatus(bool state)
    {
      if (cameraShareRequestControlNotif != null)
        cameraShareRequestControlNotif.setEnabled(state);
    }

    public override void Minimize()
    {

    }

    public override void Open()
    {

    }
  }
}
