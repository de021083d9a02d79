/*
 * Collects timestamped usage events in memory, grouped by action type, and turns them into a JSON
 * array for upload. AddStat appends an event, SerializeStatistic flattens every group into one
 * array, and ClearStatistic empties everything after a successful send. All callers share one
 * static dictionary. The class also supplies the hardware description that the stats library asks
 * for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using amazon.lib;
using LitJson;
using UnityEngine;
using vib;
using vim;
using Time = UnityEngine.Time;
using Utils = vib.Utils;

public static class Statistics
{
    /// <summary>
    /// One recorded event. Its time is whole seconds since startup.
    /// </summary>
    private class Entry
    {
        public StatActionType type;
        public ulong time;
        public IDictionary<string, string> data;

        /// <summary>
        /// Produces debug text such as "SA_WALKING, 42, duration : 3.5".
        /// </summary>
        public override string ToString()
        {
            var result = type + ", " + time;
            if (data != null)
            {
                foreach (var kvp in data)
                {
                    result = $"{result}, {kvp.Key} : {kvp.Value}";
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Maps each action type to its events, kept in the order they were added.
    /// </summary>
    private static IDictionary<StatActionType, IList<Entry>> collection = new Dictionary<StatActionType, IList<Entry>>();
    private static bool logs = false; 

    public static bool IsStatisticsEmpty
    {
        // Counts groups of events, not individual events.
        get { return collection == null || collection.Count == 0;}
    }

    public static void ClearStatistic()
    {
        if (collection == null)
        {
            return;
        }
        collection.Clear();
    }

    public static void AddStat(StatActionType type, string key, string value)
    {
        AddStat(type, new Dictionary<string, string> {{key, value}});
    }

    /// <summary>
    /// Null parameters are allowed; such an entry has no event_properties in the JSON. A type's
    /// list is created the first time that type is used.
    /// </summary>
    public static void AddStat(StatActionType type,IDictionary<string, string> paramerters = null)
    {
        var bucket = collection;
        IList<Entry> stat;
        if (!bucket.TryGetValue(type, out stat))
        {
            stat = new List<Entry>();
            bucket.Add(type, stat);
        }

        var item = new Entry {type = type, time = convertTime(Time.realtimeSinceStartup), data = paramerters};

        stat.Add(item);

        if (logs)
        {
            Debug.LogError(item);
        }
    }

    /// <summary>
    /// Produces [{"id": "SA_WALKING", "offset": "42", "event_properties": {...}}, ...], with offset
    /// written as a string. An empty collection still gives an empty JSON array rather than an
    /// empty string. Any exception returns String.Empty, which SendStatistic treats as nothing to
    /// send.
    /// </summary>
    public static string SerializeStatistic()
    {
        try
        {
            StringBuilder stat = new StringBuilder();
            JsonWriter writer = new JsonWriter(stat);
            writer.PrettyPrint = true;

            writer.WriteArrayStart();

            foreach (var collect in collection)
            {
                var inner = collect.Value;
                if (inner == null || inner.Count == 0)
                    continue;

                foreach (var item in inner)
                {
                    writer.WriteObjectStart();
                    writer.WritePropertyName("id");
                    writer.Write(item.type.ToString());
                    writer.WritePropertyName("offset");
                    writer.Write(item.time.ToString());
                    if (item.data != null)
                    {
                        writer.WritePropertyName("event_properties");
                        writer.WriteObjectStart();
                        foreach (var keyValuePair in item.data)
                        {
                            writer.WritePropertyName(keyValuePair.Key);
                            writer.Write(keyValuePair.Value);
                        }
                        writer.WriteObjectEnd();
                    }
                    writer.WriteObjectEnd();
                }
            }

            writer.WriteArrayEnd();
            return stat.ToString();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            return String.Empty;
        }
    }

    private static ulong convertTime(float time)
    {
        // Convert.ToUInt64 rounds to the nearest integer and sends halves to the even value: 12.7
        // becomes 13, 2.5 becomes 2, and 3.5 becomes 4.
        return Convert.ToUInt64(Convert.ToDouble(time));
    }

    private static ulong time2stamp(double seconds)
    {
        // Floors the current Unix time minus seconds; for example, 1000.9 minus 0.5 gives 1000.
        var time = amazon.lib.RevisionControl.ConvertToUnixTimestamp(DateTime.UtcNow);
        return Convert.ToUInt64(Math.Floor(time - seconds));
    }

    /// <summary>
    /// Fields are filled in order. If one read throws, the earlier fields stay set, the rest keep
    /// their defaults, and the partial info is still returned.
    /// </summary>
    internal static Utils.SystemInfo CollectSystemInfo()
    {
        var info = new Utils.SystemInfo();
        try
        {
            info.uniqId = SystemInfo.deviceUniqueIdentifier;
            info.device_model = SystemInfo.deviceModel;
            info.os = SystemInfo.operatingSystem;
            info.processor = SystemInfo.processorType;
            info.system_language = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            info.system_memory = $"{SystemInfo.systemMemorySize}";
            info.video_memory = $"{SystemInfo.graphicsMemorySize}";
            info.video_name = SystemInfo.graphicsDeviceName;
            info.video_opengl = SystemInfo.graphicsDeviceVersion;
            // Gives the current screen resolution as text, for example "1920x1080".
            info.video_resolution = $"{Screen.currentResolution.width}x{Screen.currentResolution.height}";
            info.word_length = "unknown";
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
        return info;
    }
}
