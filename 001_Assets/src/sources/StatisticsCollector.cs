/*
 * Records how long the user walks and how long the ruler is in use, as duration statistics. The
 * walking timer starts when fly mode turns off and stops when it turns on. The ruler timer runs
 * while the ruler mode is anything but DISABLED. When StatisticsManager raises its quitting event,
 * both timers stop, so open intervals are recorded before the final send.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VisualisationFeaturesService = FeaturesHlp;

public class StatisticsCollector : MonoBehaviour
{
    /// <summary>
    /// A repeated start keeps the first start time, and a stop without a start does nothing. This
    /// way duplicate mode events add no extra entries.
    /// </summary>
    class MyTimer
    {
        private readonly vim.StatActionType actionType;


        bool started;
        private DateTime startTime;

        public MyTimer(vim.StatActionType actionType)
        {
            this.actionType = actionType;
        }

        public void StartIfNotRunning()
        {
            if (!started)
            {
                started = true;
                startTime = DateTime.UtcNow;
            }
        }

        public bool IsRunning()
        {
            return started;
        }

        public void StopAndSendStatistic()
        {
            if (started)
            {
                started = false;
                var now = DateTime.UtcNow;
                // Elapsed seconds as a double, turned into text with the current culture, so 90.5
                // seconds becomes "90.5" or "90,5".
                var duration = (now - startTime).TotalSeconds;
                var durationStr = duration.ToString();

                var stats = new Dictionary<string, string>
                {
                    {"duration", durationStr}
                };
                Statistics.AddStat(actionType, stats);
            }
        }
    }

    readonly MyTimer walkTimer = new MyTimer(vim.StatActionType.SA_WALKING);
    MyTimer rulerTimer = new MyTimer(vim.StatActionType.SA_RULER_USAGE);

    /// <summary>
    /// The three singletons must exist at Awake. The walking timer does not start until the first
    /// fly mode change.
    /// </summary>
    void Awake()
    {
        aux.Singleton<StatisticsManager>.Instance.OnQuittingApplication +=
            OnQuittingApplicationHandler;
        aux.Singleton<VisualisationFeaturesService>.Instance.FlyModeChanged +=
            HandleFlyModeChanged;
        aux.Singleton<Ruler>.Instance.OnModeChanged += HandleOnRulerModeChanged;
    }

    void OnQuittingApplicationHandler()
    {
        walkTimer.StopAndSendStatistic();
        rulerTimer.StopAndSendStatistic();
    }

    void HandleOnRulerModeChanged(Ruler.Mode mode)
    {
        if (mode != Ruler.Mode.DISABLED)
        {
            rulerTimer.StartIfNotRunning();
        }
        else
        {
            rulerTimer.StopAndSendStatistic();
        }
    }

    void HandleFlyModeChanged(bool fly)
    {
        if (fly)
        {
            walkTimer.StopAndSendStatistic();
        }
        else
        {
            walkTimer.StartIfNotRunning();
        }
    }
}
