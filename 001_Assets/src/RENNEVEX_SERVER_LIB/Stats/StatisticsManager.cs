/*
 * Sends the collected usage statistics to the server from a coroutine, either on a timer, when the
 * app is paused, or at quit. Start connects device-id storage and hardware info to the
 * revision-control library and then opens a session. Only one coroutine runs at a time: the
 * coroutine field is set while one is active, each finish action clears it, and CanSendStatistic
 * refuses while it is set. At quit the quit is cancelled, the last batch is sent, and
 * Application.Quit is called again when the send ends.
 */
using System;
using System.Collections;
using amazon.lib;
using aux;
using threading;
using UnityEngine;
using vib;
using Debug = UnityEngine.Debug;
using StatsRevisionControl = amazon.lib.v2.RevisionControl;
using Utils = vib.Utils;

internal sealed class StatisticsManager : MonoBehaviour
{
    const string deviceIdKey = "ProjectStatisctic.DeviceIdKey";
    public event Action OnQuittingApplication;
    private bool paused;

    [SerializeField] bool autoSend;
    [SerializeField] float autoSendInterval = 120.0f;
    float currentTime;
    private float sendingRequestInterval = 5f;

    /// <summary>
    /// Non-null while a session or send coroutine is running, so it acts as a lock that allows a
    /// single send.
    /// </summary>
    private Coroutine coroutine;

    void Start()
    {
        Singleton<ApplicationQuitter>.Instance.OnQuit += OnAppQuit;
        // The device id is kept in PlayerPrefs under deviceIdKey, so it survives restarts.
        StatsRevisionControl.ReadDeviceIdFunc += () => PlayerPrefs.GetString(deviceIdKey, string.Empty);
        StatsRevisionControl.WriteDeviceIdFunc += key => PlayerPrefs.SetString(deviceIdKey, key);

        // Hardware info is collected only when the library calls this function, not at Start.
        Utils.GetHardwareInfo = () =>
        {
            var result = Statistics.CollectSystemInfo();
            Debug.LogFormat("CollectSystemInfo done{0}", DateTime.Now.TimeOfDay);
            return result;
        };

        Utils.SystemInfo info;
        StatsRevisionControl.TryReadDeviceId(out info);
        // The first automatic send waits a full interval, 120 seconds by default.
        currentTime = autoSendInterval;
        // The finish action clears the coroutine field, which allows sends once the session call
        // is done.
        IEnumerator enumerator = StartSession(() => { coroutine = null; });
        coroutine = StartCoroutine(enumerator);
    }

    IEnumerator StartSession(Action finishAction)
    {
        // The finish action is given to ActionDisposer, which is disposed when this block ends.
        using (new ActionDisposer(finishAction))
        {
            Result result = Result.ok;
            if (result != Result.ok)
            {
                yield return new WaitForSeconds(sendingRequestInterval);
            }

            result = StatsRevisionControl.StatsSessionStart(null);
            Debug.LogFormat("session was stated: {0}", result);
        }
    }

    private void Update()
    {
        AutoSend();
    }

    /// <summary>
    /// Only a change into the paused state starts a send. A repeated notification with the same
    /// value is ignored, and resuming only records the state.
    /// </summary>
    void OnApplicationPause(bool _paused)
    {
        if (paused == _paused)
            return;

        Debug.LogWarningFormat("OnApplicationPause: {0} => {1}", paused, _paused);
        paused = _paused;

        if (!paused)
            return;

        if (!CanSendStatistic)
            return;

        IEnumerator enumerator = SendStatistic(() =>
        {
            // After a send made on pause, the automatic timer restarts from a full interval.
            currentTime = autoSendInterval;
            coroutine = null;
        });
        coroutine = StartCoroutine(enumerator);
    }

    bool CanSendStatistic
    {
        get
        {
            // Allows a send only when no coroutine is running, when the app is not both in
            // navigation mode and on the scene screen, and when InputHelper.IsApplicationActive is
            // false.
            return coroutine == null && (!NavigationManager.IsThisNavigationMode ||
                                         Singleton<application.logic.FeaturesController>.Instance.CurrentState !=
                                         application.logic.ScreensEnum.SCENE_SCREEN)
                                         && !InputHelper.IsApplicationActive;
        }
    }

    public void OnAppQuit()
    {
        // If a coroutine is already running, the quit is not cancelled and goes ahead.
        if (coroutine != null)
        {
            return;
        }

        if (OnQuittingApplication != null)
        {
            // Listeners get this event before serialisation, so the statistics they add are part
            // of the final batch.
            OnQuittingApplication();
        }

        // The app stays alive until the send finishes, and then the finish action quits it. The
        // coroutine field is never cleared on this path, so a second call to OnAppQuit returns
        // early.
        Application.CancelQuit();

        IEnumerator enumerator = SendStatistic(() => { Application.Quit(); });
        coroutine = StartCoroutine(enumerator);
    }

    private bool AutoSend()
    {
        if (!autoSend)
        {
            return false;
        }

        // The countdown runs every frame even while sending is blocked. When the block lifts with
        // the timer already negative, a send starts at once.
        currentTime -= Time.deltaTime;

        if (!CanSendStatistic)
            return false;

        if (Statistics.IsStatisticsEmpty)
            return false;

        // The method returns true whenever sending is allowed and data exists, even if the timer
        // has not expired; Update ignores the result.
        if (currentTime < 0)
        {
            IEnumerator enumerator = SendStatistic(() =>
            {
                currentTime = autoSendInterval;
                coroutine = null;
            });
            coroutine = StartCoroutine(enumerator);
        }
        return true;
    }

    /// <summary>
    /// Serialises the data, skips an empty payload, and starts the upload on a background thread.
    /// It polls once per frame until the upload completes. Statistics are cleared only on an ok
    /// result, so a failed send keeps them for the next attempt.
    /// </summary>
    IEnumerator SendStatistic(Action finishAction)
    {
        using (new ActionDisposer(finishAction))
        {
            string data = Statistics.SerializeStatistic();
            Debug.LogFormat("Collected statistic:{0}", data);
            if (string.IsNullOrEmpty(data))
            {
                yield break;
            }

            AsyncSendStatisticAction action = new AsyncSendStatisticAction(data);
            IAsyncProcess asyncResult = action.BeginInvoke();
            while (!asyncResult.IsCompleted)
            {
                yield return new WaitForEndOfFrame();
            }

            Result res = action.EndInvoke();

            if (res == Result.ok)
            {
                Debug.Log("ProjectStatistic : Sending completed successfully");
                Statistics.ClearStatistic();
            }
            else
            {
                Debug.LogErrorFormat("During sending statistic error happend: {0}", res);
            }
        }
    }
}
