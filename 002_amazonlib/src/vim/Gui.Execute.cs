/*
 * Covers what the GUI side sends to the CAD app and the viewer. saveRawSession turns the marker
 * operation log into an XML session, CommandArgs reads and writes the viewer's newline-separated
 * key=value command line, and SendCommand.LoadSession finds the viewer by peer id and sends it an
 * rpcLoadSession request. That request's answer string comes back through a callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DorviLin;

namespace vim
{
	// What the export GUI (003 AppShareGUIMaster) uses to hand markers and commands to the CAD app and the viewer.
	public static class Execute
	{
		/// <summary>The markers session the CAD app appends to its project: the schema version, whether the markers cache was open, and each
		/// operation (its notifier JSON): those of the saved log, then those the open cache logged since (the clashes imported).</summary>
		public static XDocument saveRawSession(string schemaVersion, MarkerAPI api, LinkedList<SMarkerOperation> log)
		{
			// open is false when api is null. Without a cache only the saved log is written; with
			// one, the cache's logged changes follow the saved log, each as an op element whose
			// text is the operation's serialized bytes.
			var session = new XElement("session", new XAttribute("schema", schemaVersion), new XAttribute("open", api != null && api.IsOpen()));
			var cache = api != null ? api.getCache() : null;
			foreach (SMarkerOperation op in cache != null ? log.Concat(cache.getLogChanges()) : log)
				session.Add(new XElement("op", new XAttribute("code", op.code), Encoding.UTF8.GetString(SMarkerOperation.SerializeToBytes(op))));
			return new XDocument(session);
		}

		/// <summary>The viewer's command line: which app sends it, to which script server, the session path to open, the CAD file in use.</summary>
		public class CommandArgs
		{
			public int from_app;
			public int to_app;
			public int my_script_server_id;
			public string to_path;
			public string opt_active_skp_path;
			/// <summary>The other "key=value" lines read (the viewer's own arguments, e.g. afterLoadingSceneMode=Mode3d), written back as they came.</summary>
			public List<string> viewer_args = new List<string>();

			/// <summary>Reads "key=value" pairs separated by new lines (the form Write gives); other keys are kept in viewer_args.</summary>
			public void Read(string text)
			{
				if (string.IsNullOrEmpty(text))
					return;
				foreach (string line in text.Split('\n'))
				{
					// i <= 0 skips lines with no '=' and lines with an empty key. Only the first
					// '=' splits, so "to_path=a=b\r" gives key "to_path" and value "a=b", and
					// TrimEnd also lets text with CRLF line ends parse.
					int i = line.IndexOf('=');
					if (i <= 0)
						continue;
					string key = line.Substring(0, i).Trim(), value = line.Substring(i + 1).TrimEnd('\r');
					switch (key)
					{
						// int.Parse throws on a non-number, which ends Read at that line and keeps
						// the fields read before it.
						case "from_app": from_app = int.Parse(value, CultureInfo.InvariantCulture); break;
						case "to_app": to_app = int.Parse(value, CultureInfo.InvariantCulture); break;
						case "my_script_server_id": my_script_server_id = int.Parse(value, CultureInfo.InvariantCulture); break;
						case "to_path": to_path = value; break;
						case "opt_active_skp_path": opt_active_skp_path = value; break;
						default: viewer_args.Add(key + "=" + value); break;
					}
				}
			}

			/// <summary>
			/// The three ids are always written, but the paths only when not null, so reading the
			/// output back leaves null paths null. viewer_args follow in the order they were read,
			/// and "\n" joins the lines, matching Read's split.
			/// </summary>
			public string Write()
			{
				var lines = new List<string>
				{
					"from_app=" + from_app.ToString(CultureInfo.InvariantCulture),
					"to_app=" + to_app.ToString(CultureInfo.InvariantCulture),
					"my_script_server_id=" + my_script_server_id.ToString(CultureInfo.InvariantCulture),
				};
				if (to_path != null) lines.Add("to_path=" + to_path);
				if (opt_active_skp_path != null) lines.Add("opt_active_skp_path=" + opt_active_skp_path);
				lines.AddRange(viewer_args);
				return string.Join("\n", lines);
			}
		}
	}

	public static class MarkersRevAndVersion
	{
		/// <summary>The ids the markers API knows a model by (vib.Project.GetProjectApiIds).</summary>
		public class XIds
		{
			public string revision_uuid;
			public string project_version;
		}
	}

	public class arg_SendCommand_LoadSession
	{
		public string path;
		public string marker_log_path;
		public float camera_fov;
	}

	public static class SendCommand
	{
		/// <summary>Asks the viewer to load a session; answer gets the path it loaded (null when the request failed).
		/// peer_id: the viewer's peer id, in the RPC.Result the launcher answers with (BribeRo.Launcher).</summary>
		public static void LoadSession(RPC.Result peer_id, arg_SendCommand_LoadSession arg, Action<string> answer)
		{
			// The RPC.Result value is taken as the peer id number. If no viewer has that id,
			// answer gets null at once and no request is sent.
			AppCommon viewer = AppCommon.ByPeerID((int)peer_id);
			if (viewer == null)
			{
				answer(null);
				return;
			}
			// The list always has three strings in fixed order, with nulls turned into empty
			// strings. The fov uses the invariant culture, so 60.5 is sent as "60.5", never
			// "60,5".
			var strings = new MsgStrings() { list = new List<string>() { arg.path ?? "", arg.marker_log_path ?? "", arg.camera_fov.ToString(CultureInfo.InvariantCulture) } };
			// answer gets null unless the result is Ok and data came back, so callers see the same
			// null for every failure.
			viewer.rpc.request("rpcLoadSession", MsgStrings.SerializeToBytes(strings), answer: (res, data) =>
				answer(res == RPC.Result.Ok && data != null ? MsgArg.Deserialize(data).asString : null));
		}
	}
}
