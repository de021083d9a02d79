/*
 * Keeps a device id through host-supplied read and write callbacks, starts a statistics session on
 * the web API under that id and sends statistics records tagged with the session.
 * StatsSessionStart2 ensures a device id exists before its request, so the session start can be
 * the first call; SendStats works before any session has started and then sends an empty session
 * id.
 */
using System;
using LitJson;

namespace amazon.lib.v2
{
	/// <summary>The statistics session of this device with the web API (its id goes with the stats and crash reports).</summary>
	public static partial class RevisionControl
	{
		/// <summary>
		/// Public so other code can take the same lock around session start.
		/// </summary>
		public static readonly object sessionStartLock = new object();

		/// <summary>Read and write the device's id where the host keeps it (the viewer: its preferences).</summary>
		public static Func<string> ReadDeviceIdFunc;
		public static Action<string> WriteDeviceIdFunc;

		public static string SessionId { get; private set; }
		public static string DeviceId { get; private set; }

		/// <summary>The device's id (a new one is made and kept when there is none) and what the host tells of the machine.</summary>
		public static bool TryReadDeviceId(out vib.Utils.SystemInfo info)
		{
			// Without a reader callback the id is always treated as absent, so a new one is made
			// on each call.
			string id = ReadDeviceIdFunc != null ? ReadDeviceIdFunc() : null;
			bool existed = !string.IsNullOrEmpty(id);
			if (!existed)
			{
				// The "N" format gives 32 hex digits without hyphens.
				id = Guid.NewGuid().ToString("N");
				if (WriteDeviceIdFunc != null) WriteDeviceIdFunc(id);
			}
			DeviceId = id;
			// A 64-bit process has IntPtr.Size 8, giving "64".
			info = new vib.Utils.SystemInfo { uniqId = id, os = Environment.OSVersion.ToString(), word_length = (IntPtr.Size * 8).ToString() };
			return existed;
		}

		/// <summary>Starts a statistics session on the server; its id is kept in SessionId.</summary>
		public static ResultInfo StatsSessionStart2()
		{
			// The lock keeps two concurrent starts from each creating and writing a different
			// device id.
			lock (sessionStartLock)
			{
				if (DeviceId == null)
				{
					vib.Utils.SystemInfo info;
					TryReadDeviceId(out info);
				}
				ResultInfo res;
				var data = Web.Request(Web.Methods.stats, out res, "action", "session_start", "device", DeviceId);
				string session;
				// SessionId changes only on a successful reply that carries "session"; otherwise
				// any earlier session id stays.
				if (res.IsOk && data != null && data.TryGetValue("session", out session))
					SessionId = session;
				return res;
			}
		}

		public static Result StatsSessionStart(object args)
		{
			// The argument is ignored; only the result code of the ResultInfo is returned.
			return StatsSessionStart2().res;
		}

		/// <summary>Sends a statistics record (key, JSON value) to the server.</summary>
		public static ResultInfo SendStats(string key, string value)
		{
			ResultInfo res;
			Web.Request(Web.Methods.stats, out res, "key", key, "value", value, "session", SessionId ?? string.Empty);
			return res;
		}
	}
}
