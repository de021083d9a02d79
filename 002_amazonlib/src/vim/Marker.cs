using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
	/// <summary>An issue of the open project as the viewer shows it: who, status, camera, sections, sheet, snapshot, markups, comments.</summary>
	public partial class Marker
	{
		public enum StatusEnum
		{
			none = 0,
			wip = 1,
			rdy = 2,
			qa = 3,
			VALIDATED = 4,
		}

		public enum VisibilityEnum
		{
			PUBLIC = 0, Public = PUBLIC,
			PRIVATE = 1, Private = PRIVATE,
		}

		/// <summary>What changed in an issue (OnMarkerChanged, DiffComment): flags; the other names are the same values.</summary>
		[Flags]
		public enum Field
		{
			none = 0, NONE = none,
			title = 1, TITLE = title, NAME = title, Title = title,
			status = 2, Status = status,
			assigned = 4, ASSIGNEE = assigned, Assigned = assigned,
			reporter = 8, Reporter = reporter,
			watchers = 16, Watchers = watchers,
			deadline = 32, Deadline = deadline,
			tags = 64, Tags = tags,
			access = 128, Visibility = access,
			comments = 256,
		}

		/// <summary>An issue operation a user may be allowed (IsEnable); the lower-case names are the same values.</summary>
		public enum OP
		{
			CREATE = 0,
			SET_TITLE = 1,
			SET_STATUS = 2, status = SET_STATUS,
			SET_ASSIGNEE = 3, assigned = SET_ASSIGNEE,
			SET_REPORTER = 4, reporter = SET_REPORTER,
			WATCHERS = 5, watches = WATCHERS, watch = WATCHERS,
			SET_DUE = 6, deadline = SET_DUE,
			SET_TAGS = 7, tags = SET_TAGS,
			SET_PRIVACY = 8, access = SET_PRIVACY,
			SET_SECONDARY = 9,
			REMOVE_FROM_WATCHERS = 10,
			DELETE = 11,
			COMMENT_ADD = 12,
		}

		public struct Vector2
		{
			public float x, y;
			public Vector2(float x, float y) { this.x = x; this.y = y; }
		}

		public struct Vector3
		{
			public float x, y, z;
			public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		}

		/// <summary>A section plane of the view: points p with dot(normal, p) + dist &gt;= 0 stay.</summary>
		public class Plane
		{
			public Vector3 normal;
			public float dist;
			public Plane(Vector3 normal, float dist) { this.normal = normal; this.dist = dist; }
		}

		/// <summary>Where the camera stands and looks.</summary>
		public class CameraTransform
		{
			public enum CameraType { PERSPECTIVE = 0, ORTHOGRAPHIC = 1 }

			public CameraType Type;
			public Vector3 Position, Forward, Up;
			public float Fov;
			/// <summary>Orthographic: the distance to the object looked at (the view's size).</summary>
			public float Distance;

			public CameraTransform(CameraType type, Vector3 position, Vector3 forward, Vector3 up, float fov, float distance)
			{
				Type = type; Position = position; Forward = forward; Up = up; Fov = fov; Distance = distance;
			}

			public CameraTransform(Vector3 position, Vector3 forward, Vector3 up, float fov)
				: this(CameraType.PERSPECTIVE, position, forward, up, fov, 0) { }

			/// <summary>A CAD application's camera (an SMarker of schema version).</summary>
			public CameraTransform(int version, vim.CameraTransform cad)
				: this(cad.type == vim.CameraTransform.CameraType.ortho ? CameraType.ORTHOGRAPHIC : CameraType.PERSPECTIVE,
					  from(cad.position), from(cad.forward), from(cad.up), cad.fov, 0) { }

			static Vector3 from(vim.Vector3 v) { return new Vector3(v.x, v.y, v.z); }
		}

		/// <summary>An object of the model the issue points at (its id in the authoring tool).</summary>
		public class Selection
		{
			public string authoring_tool_id;
			public Selection(string authoring_tool_id) { this.authoring_tool_id = authoring_tool_id; }
			public string AuthoringToolId { get { return authoring_tool_id; } }
		}

		/// <summary>The sheet an issue was made on, and where on it (and in 3D when the sheet maps onto the model).</summary>
		public class Sheet
		{
			public string Name, Number, Guid, PortId, UUID;
			public int Id;
			/// <summary>The sheet's view centre and scale, and where the issue stands on it.</summary>
			public Vector2 ViewCenter, ViewMarker;
			public float ViewScale, Aspect;
			public Vector3 Position3d;
			public bool Is3d;

			public Sheet(string name, string number, int id, string guid, Vector2 viewCenter, float viewScale, Vector2 viewMarker,
				string portId, Vector3 position3d, bool is3d, float aspect, string uuid)
			{
				Name = name; Number = number; Id = id; Guid = guid; ViewCenter = viewCenter; ViewScale = viewScale;
				ViewMarker = viewMarker; PortId = portId; Position3d = position3d; Is3d = is3d; Aspect = aspect; UUID = uuid;
			}

			/// <summary>The sheet a CAD application sent with an issue.</summary>
			public Sheet(int version, SMarker.SheetLink cad)
				: this(cad.name, cad.number, cad.id, cad.guid, default(Vector2), 0, default(Vector2), cad.port_id,
					  new Vector3(cad.position.x, cad.position.y, cad.position.z), false, cad.aspect, cad.guid) { }
		}

		//----- comments ---------------------------------------
		public abstract class Comment
		{
			public Guid GUID = Guid.NewGuid();
			public string Reporter;
			public DateTime Created = DateTime.UtcNow;
			public int Order;
			public bool Unread;
			/// <summary>Sent to the server (false while it waits to be sent).</summary>
			public bool isPosted;

			protected Comment(string reporter) { Reporter = reporter; }
		}

		public class TextComment : Comment
		{
			public string Text;
			public TextComment(string author, string text) : base(author) { Text = text; }
		}

		/// <summary>A comment carrying a file: its MIME type, size, name, content and (for pictures) a small copy.</summary>
		public abstract class BaseAttachmentComment : Comment
		{
			public enum MimeObj { PNG = 0, JPG = 1, OTHER = 2, PDF = 3 }
			public enum MimeEnum { JPG = MimeObj.JPG, PNG = MimeObj.PNG, PDF = MimeObj.PDF, OTHER = MimeObj.OTHER }
			/// <summary>The MIME type of each MimeObj.</summary>
			public static readonly string[] Mime = { "image/png", "image/jpeg", "application/octet-stream", "application/pdf" };

			public string MimeType, Filename;
			public long Size;
			public Stream Data_original, Data_small;
			/// <summary>The file on the server (another user's comment: its content is not here until asked for).</summary>
			public string Url;

			protected BaseAttachmentComment(string author, string mime, long size, string fileName, Stream data, Stream small) : base(author)
			{
				MimeType = mime; Size = size; Filename = fileName; Data_original = data; Data_small = small;
			}

			public MimeEnum MimeKind
			{
				get { int i = Array.IndexOf(Mime, MimeType); return i < 0 ? MimeEnum.OTHER : (MimeEnum)i; }
			}
		}

		public class AttachmentComment : BaseAttachmentComment
		{
			public AttachmentComment(string author, string mime, long size, string fileName, Stream data, Stream small)
				: base(author, mime, size, fileName, data, small) { }
		}

		/// <summary>A change of the fields, shown in its chat: the issue before and after.</summary>
		public class DiffComment : Comment
		{
			public Marker Prev, New;
			public Field Fields;

			public DiffComment(string author, Marker prev, Marker next, Field fields) : base(author)
			{
				Prev = prev; New = next; Fields = fields;
			}
		}

		/// <summary>A screenshot with markups drawn over it.</summary>
		public class MarkupsComment : BaseAttachmentComment
		{
			public List<Markup> Markups;

			public MarkupsComment(string author, List<Markup> markups, string mime, long size, string fileName, Stream data, Stream small)
				: base(author, mime, size, fileName, data, small)
			{
				Markups = markups ?? new List<Markup>();
			}
		}

		/// <summary>The picture of an issue (the original and a small copy).</summary>
		public class Snapshot
		{
			public string Filename;
			public Stream Data_original, Data_small;
			public Snapshot(string fileName, Stream data, Stream small) { Filename = fileName; Data_original = data; Data_small = small; }
		}

		//----- markups ---------------------------------------
		public enum MarkupType
		{
			eRect = 0, Rect = eRect, RECT = eRect,
			eElipse = 1, Ellipse = eElipse, ELLIPSE = eElipse,
			eArrow = 2, Line = eArrow,
			eText = 3, Text = eText, TEXT = eText,
			ePolyline = 4, Polyline = ePolyline, Poly = ePolyline,
			eCallout = 5, Callout = eCallout, TextPointer = eCallout,
		}

		public class MarkupRect
		{
			public Vector2 center, size;
			public float rotation;
			public MarkupRect(Vector2 center, Vector2 size, float rotation) { this.center = center; this.size = size; this.rotation = rotation; }
		}

		public class MarkupArrow
		{
			public Vector2 start, end;
			public float size;
			public int startType, endType;
			public MarkupArrow(Vector2 start, Vector2 end, float size, int startType, int endType)
			{
				this.start = start; this.end = end; this.size = size; this.startType = startType; this.endType = endType;
			}
		}

		public class MarkupFill
		{
			public int color, opacity;
			public MarkupFill(int color, int opacity) { this.color = color; this.opacity = opacity; }
		}

		public class MarkupStroke
		{
			public int color, lineType;
			public float width;
			public MarkupStroke(int color, int lineType, float width) { this.color = color; this.lineType = lineType; this.width = width; }
		}

		public class MarkupText
		{
			public string text;
			public int color, alignment;
			public float size;
			public MarkupText(string text, int color, float size, int alignment) { this.text = text; this.color = color; this.size = size; this.alignment = alignment; }
		}

		/// <summary>A shape drawn over a screenshot or sheet.</summary>
		public class Markup
		{
			public MarkupType type;
			public MarkupRect rect;
			public MarkupFill fill;
			public MarkupStroke stroke;
			public MarkupText text;
			public MarkupArrow arrow;
			public List<Vector2> points;

			public Markup(MarkupType type, MarkupRect rect, MarkupFill fill, MarkupStroke stroke, MarkupText text, MarkupArrow arrow, List<Vector2> points)
			{
				this.type = type; this.rect = rect; this.fill = fill; this.stroke = stroke; this.text = text; this.arrow = arrow;
				this.points = points ?? new List<Vector2>();
			}
		}

		//----- the issue ---------------------------------------
		/// <summary>The issue as the cache and the web API keep it.</summary>
		SMarker _data;

		/// <summary>The issue as the cache and the web API keep it, with the fields kept outside it written in.</summary>
		internal SMarker data
		{
			get { store(); return _data; }
		}

		public CameraTransform Camera;
		public Snapshot snapshot;
		public List<Selection> Selections;
		public List<Plane> Sectioncuts;
		public Sheet sheet;
		/// <summary>The clash (of a clash test) the issue was made from; null for a plain issue.</summary>
		public ClashTest clash;
		public List<Markup> Markups;
		public List<Comment> Comments = new List<Comment>();
		public List<string> Watchers = new List<string>();
		public DateTime Deadline;
		public VisibilityEnum Visibility;
		public bool Unread;
		public int UnreadComments;

		public Marker(string guid, string reporter, CameraTransform camera, Snapshot snapshot, List<Selection> selections, List<Plane> sectioncuts,
			Sheet sheet, ClashTest clash, List<Markup> markups)
		{
			_data = new SMarker { guid = guid ?? System.Guid.NewGuid().ToString(), reporter = reporter, created = DateTime.UtcNow };
			Camera = camera; this.snapshot = snapshot; Selections = selections; Sectioncuts = sectioncuts ?? new List<Plane>();
			this.sheet = sheet; this.clash = clash; Markups = markups ?? new List<Markup>();
		}

		public Marker(string reporter, CameraTransform camera, Snapshot snapshot, List<Selection> selections, List<Plane> sectioncuts,
			Sheet sheet, ClashTest clash, List<Markup> markups)
			: this(null, reporter, camera, snapshot, selections, sectioncuts, sheet, clash, markups) { }

		/// <summary>An issue read from the cache or the server.</summary>
		public Marker(SMarker data)
		{
			_data = data;
			Sectioncuts = new List<Plane>();
			Markups = new List<Markup>();
			if (!string.IsNullOrEmpty(data.assigned) && data.assigned != data.reporter)
				Watchers.Add(data.assigned);
			if (data.reporter != null)
				Watchers.Add(data.reporter);
			load();
		}

		/// <summary>The issue as the cache now holds it (changed by a synchronisation or another user): read in again.</summary>
		internal void Refresh(SMarker data)
		{
			_data = data;
			Sectioncuts = new List<Plane>();
			Markups = new List<Markup>();
			load();
		}

		public Guid GUID { get { Guid g; return Guid.TryParse(_data.guid, out g) ? g : Guid.Empty; } }
		/// <summary>The number in the project (the server gives it; 0 until then).</summary>
		public int Id { get { return _data.id; } }
		public string Reporter { get { return _data.reporter; } set { _data.reporter = value; } }
		public string Assigned { get { return _data.assigned; } set { _data.assigned = value; } }
		public string Title { get { return _data.title; } set { _data.title = value; } }
		public StatusEnum Status { get { return (StatusEnum)_data.status; } set { _data.status = (int)value; } }
		public List<string> Tags { get { return _data.tags; } set { _data.tags = value ?? new List<string>(); } }
		public DateTime Created { get { return _data.created; } }
		public int Version { get { return _data.version; } }

		public bool IsExistClash()
		{
			return clash != null;
		}

		/// <summary>The markups comment whose markups the issue shows (the latest one; Guid.Empty when none).</summary>
		public Guid MarkupsCommentGUID
		{
			get
			{
				for (int i = Comments.Count - 1; i >= 0; i--)
					if (Comments[i] is MarkupsComment) return Comments[i].GUID;
				return Guid.Empty;
			}
		}

		public bool IsSheetMarker()
		{
			return sheet != null && !sheet.Is3d;
		}
	}
}
