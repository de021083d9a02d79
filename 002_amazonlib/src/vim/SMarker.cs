using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LitJson;

namespace vim
{
	/// <summary>
	/// An issue ("marker") as the web API and the notifier carry it: its id, version, title, status,
	/// people, snapshot and the fields the server keeps (kept as they came, so a round trip loses none).
	/// </summary>
	public class SMarker
	{
		public const string marker_session_schema_version = "4";
		public static readonly DateTime dateZero = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		const string dateFormat = "yyyy-MM-dd HH:mm:ss";

		public string guid;
		/// <summary>The number in the project.</summary>
		public int id;
		public int version;
		public string title;
		public int status;
		public string reporter;
		public string assigned;
		public DateTime created = dateZero;
		public DateTime last_changes = dateZero;
		public bool deleted;
		public List<string> tags = new List<string>();
		public Snapshot snapshot;
		/// <summary>Fields the server sent that this class does not name.</summary>
		public JsonData fields;
		/// <summary>A CAD application's issue: its camera, sheet, selected objects (authoring tool ids) and sections.</summary>
		public CameraTransform camera;
		public SheetLink sheet;
		public List<string> selections;
		public SSections sections;
		/// <summary>The viewer's fields of the issue (Marker: camera, selections, section cuts, sheet, markups, comments,
		/// watchers, deadline, visibility), written and read under these keys.</summary>
		public JsonData model;
		/// <summary>The clash test the issue comes from (null: a plain issue).</summary>
		public ClashTest clash;
		static readonly string[] modelKeys = { "camera", "selections", "sectioncuts", "sheet", "markups", "comments", "watchers", "deadline", "visibility" };

		/// <summary>The sheet a CAD application names with an issue.</summary>
		public class SheetLink
		{
			public string name, number, guid, port_id;
			public int id;
			public float aspect = 1;
			public Vector3 position;
		}

		public List<Marker.Selection> getSelections()
		{
			return selections == null ? null : selections.ConvertAll(id => new Marker.Selection(id));
		}

		/// <summary>The section planes in the viewer's form (schema version: how the CAD application wrote them).</summary>
		public List<Marker.Plane> getSectioncuts(int version)
		{
			var res = new List<Marker.Plane>();
			if (sections != null)
				foreach (var p in sections.planes)
					res.Add(new Marker.Plane(new Marker.Vector3(p.normal.x, p.normal.y, p.normal.z), p.dist));
			return res;
		}

		public string GUID
		{
			get { return guid; }
		}

		/// <summary>The picture of an issue: the original image and its file name.</summary>
		public class Snapshot
		{
			public string filename;
			public string url;
			public byte[] data_original;
		}

		public class Comment
		{
			public enum CommentType
			{
				Text = 0,
				File = 1,
				Image = 2,
				Markup = 3,
				Status = 4,
			}

			public string guid;
			public CommentType type;
			public int order;
			public string author;
			public string text;
			public string filename;
			public string mime_type;
			public string url;
			public byte[] data_original;
			public DateTime created = dateZero;
		}

		//----- json ---------------------------------------
		static string dateToString(DateTime d)
		{
			return d.ToUniversalTime().ToString(dateFormat, CultureInfo.InvariantCulture);
		}

		static DateTime dateFromJson(JsonData d)
		{
			DateTime t;
			if (d != null && d.IsString && DateTime.TryParseExact((string)d, dateFormat, CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t))
				return t;
			return dateZero;
		}

		static string str(JsonData o, string key)
		{
			JsonData v;
			return o.TryGetValue(key, out v) && v != null ? (v.IsString ? (string)v : v.ToJson()) : null;
		}

		static int num(JsonData o, string key)
		{
			JsonData v;
			if (!o.TryGetValue(key, out v) || v == null) return 0;
			if (v.IsInt || v.IsLong) return (int)(long)v;
			int n;
			return v.IsString && int.TryParse((string)v, out n) ? n : 0;
		}

		public static SMarker FromJson(JsonData o)
		{
			var m = new SMarker();
			m.fields = o;
			m.guid = str(o, "uuid");
			m.id = num(o, "id");
			m.version = num(o, "version");
			m.title = str(o, "title");
			m.status = num(o, "status");
			m.reporter = str(o, "reporter");
			m.assigned = str(o, "assigned");
			JsonData v;
			if (o.TryGetValue("created", out v)) m.created = dateFromJson(v);
			if (o.TryGetValue("updated", out v)) m.last_changes = dateFromJson(v);
			if (o.TryGetValue("deleted", out v) && v != null) m.deleted = v.IsBoolean ? (bool)v : num(o, "deleted") != 0;
			if (o.TryGetValue("tags", out v) && v != null && v.IsArray)
				foreach (JsonData t in v) m.tags.Add((string)t);
			if (o.TryGetValue("preview", out v) && v != null)
				m.snapshot = new Snapshot { url = v.IsString ? (string)v : str(v, "original") };
			if (o.TryGetValue("snapshot", out v) && v != null && v.IsObject)
			{
				if (m.snapshot == null) m.snapshot = new Snapshot { url = str(v, "url") };
				m.snapshot.filename = str(v, "filename");
				string data = str(v, "data");
				if (data != null) m.snapshot.data_original = Convert.FromBase64String(data);
			}
			if (o.TryGetValue("clash", out v) && v != null && v.IsObject)
				m.clash = new ClashTest { name = str(v, "name") };
			foreach (var key in modelKeys)
				if (o.TryGetValue(key, out v) && v != null)
				{
					if (m.model == null) { m.model = new JsonData(); m.model.SetJsonType(JsonType.Object); }
					m.model[key] = v;
				}
			return m;
		}

		public static List<SMarker> ListFromJson(JsonData list)
		{
			var res = new List<SMarker>(list.Count);
			foreach (JsonData o in list)
				res.Add(FromJson(o));
			return res;
		}

		/// <summary>The marker's fields as JSON for the web API; full: also the fields the server keeps itself.</summary>
		public static string ToJson(SMarker m, bool full, bool isOnline)
		{
			return ToJson(m, full, isOnline, false);
		}

		/// <summary>withData: the snapshot's bytes too (the cache keeps them; a request sends them as a file).</summary>
		public static string ToJson(SMarker m, bool full, bool isOnline, bool withData)
		{
			var o = new JsonData();
			o.SetJsonType(JsonType.Object);
			if (full && m.fields != null && m.fields.IsObject)
				foreach (var p in m.fields.Properties())
					o[p.Key] = p.Value;
			o["uuid"] = m.guid;
			if (m.id != 0) o["id"] = m.id;
			o["version"] = m.version;
			o["title"] = m.title ?? string.Empty;
			o["status"] = m.status;
			if (m.reporter != null) o["reporter"] = m.reporter;
			if (m.assigned != null) o["assigned"] = m.assigned;
			var tags = new JsonData();
			tags.SetJsonType(JsonType.Array);
			foreach (var t in m.tags) tags.Add(t);
			o["tags"] = tags;
			if (full) o["created"] = dateToString(m.created);
			if (!isOnline) o["offline"] = true;
			if (m.model != null && m.model.IsObject)
				foreach (var p in m.model.Properties())
					o[p.Key] = p.Value;
			if (m.clash != null)
			{
				var c = new JsonData();
				c["name"] = m.clash.name;
				o["clash"] = c;
			}
			if (m.snapshot != null)
			{
				var s = new JsonData();
				s["filename"] = m.snapshot.filename;
				s["url"] = m.snapshot.url;
				if (withData && m.snapshot.data_original != null) s["data"] = Convert.ToBase64String(m.snapshot.data_original);
				o["snapshot"] = s;
			}
			return o.ToJson();
		}

		public static Comment CommentFromJson(JsonData o)
		{
			var c = new Comment
			{
				guid = str(o, "uuid"),
				type = (Comment.CommentType)num(o, "type"),
				order = num(o, "order"),
				author = str(o, "author"),
				text = str(o, "text"),
				filename = str(o, "filename"),
				mime_type = str(o, "mime_type"),
				url = str(o, "url"),
			};
			JsonData v;
			if (o.TryGetValue("created", out v)) c.created = dateFromJson(v);
			return c;
		}

		public static List<Comment> CommentsFromJson(JsonData list)
		{
			var res = new List<Comment>(list.Count);
			foreach (JsonData o in list)
				res.Add(CommentFromJson(o));
			return res;
		}

		public static string ToJson(List<Comment> comments, bool isOnline)
		{
			var arr = new JsonData();
			arr.SetJsonType(JsonType.Array);
			foreach (var c in comments)
			{
				var o = new JsonData();
				o["uuid"] = c.guid;
				o["type"] = (int)c.type;
				o["text"] = c.text ?? string.Empty;
				if (c.filename != null) o["filename"] = c.filename;
				if (c.mime_type != null) o["mime_type"] = c.mime_type;
				o["created"] = dateToString(c.created);
				if (!isOnline) o["offline"] = true;
				arr.Add(o);
			}
			return arr.ToJson();
		}

		/// <summary>Reads the project's issue permissions: { "permissions": [ { "author", "assigned", "user" } ... ] } by operation.</summary>
		public static void PermissionsFromJson(JsonData data, SPermissions permissions)
		{
			JsonData list;
			if (!data.TryGetValue("permissions", out list) || list == null || !list.IsArray)
				return;
			for (int i = 0; i < list.Count; i++)
			{
				JsonData o = list[i];
				var p = new SPermission();
				JsonData v;
				if (o.TryGetValue("author", out v)) p.author = (bool)v;
				if (o.TryGetValue("assigned", out v)) p.assigned = (bool)v;
				if (o.TryGetValue("user", out v)) p.user = (bool)v;
				if (i < permissions.ops.Count) permissions.ops[i] = p;
				else permissions.ops.Add(p);
			}
		}
	}

	/// <summary>Who may do an issue operation: its author, its assignee, any member.</summary>
	public class SPermission
	{
		public bool author;
		public bool assigned;
		public bool user;
	}

	/// <summary>The permissions of a project's issue operations, by operation index.</summary>
	public class SPermissions
	{
		public List<SPermission> ops = new List<SPermission>();
	}

	/// <summary>An issue operation: what is asked (code), its input and, once done, its output.</summary>
	public class SMarkerOperation
	{
		public enum Code
		{
			MarkerAdd,
			MarkerGet,
			MarkerSync,
			MarkerDelete,
			MarkerRead,
			CommentAdds,
			CommentGets,
			ChangesFastGet,
			CommentFastGet,
			AssignTags,
		}

		public Code code;
		public vib.ProjectReference projectReference;
		public bool isOnline = true;
		public SMarker in_marker;
		public List<SMarker.Comment> in_comments;
		public SMarker out_marker;
		public List<SMarker> out_markers;
		public List<SMarker.Comment> out_comments;
		/// <summary>Server time of the last synchronisation ("yyyy-MM-dd HH:mm:ss").</summary>
		public string synchronized;
		public int from_last_order_comments;
		public int comments_readed;
		public List<string> tags;

		/// <summary>The operation for the notifier: code, markers and comments as JSON.</summary>
		public static byte[] SerializeToBytes(SMarkerOperation op)
		{
			var o = new JsonData();
			o["code"] = (int)op.code;
			if (op.in_marker != null) o["in_marker"] = JsonMapper.ToObject(SMarker.ToJson(op.in_marker, true, op.isOnline));
			if (op.out_marker != null) o["out_marker"] = JsonMapper.ToObject(SMarker.ToJson(op.out_marker, true, op.isOnline));
			if (op.out_comments != null) o["out_comments"] = JsonMapper.ToObject(SMarker.ToJson(op.out_comments, op.isOnline));
			return Encoding.UTF8.GetBytes(o.ToJson());
		}

		public static SMarkerOperation Deserialize(byte[] buf)
		{
			var o = JsonMapper.ToObject(Encoding.UTF8.GetString(buf));
			var op = new SMarkerOperation { code = (Code)(int)o["code"] };
			JsonData v;
			if (o.TryGetValue("in_marker", out v) && v != null) op.in_marker = SMarker.FromJson(v);
			if (o.TryGetValue("out_marker", out v) && v != null) op.out_marker = SMarker.FromJson(v);
			if (o.TryGetValue("out_comments", out v) && v != null) op.out_comments = SMarker.CommentsFromJson(v);
			return op;
		}

		public override string ToString()
		{
			return code + " " + (in_marker != null ? in_marker.guid : string.Empty);
		}
	}
}
