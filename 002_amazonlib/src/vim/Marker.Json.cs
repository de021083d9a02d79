using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LitJson;

namespace vim
{
	/// <summary>The view and talk (camera, snapshot, selections, section cuts, sheet, clash, markups, comments,
	/// watchers, deadline, visibility) kept in its SMarker, so that the cache and every request carry them.</summary>
	public partial class Marker
	{
		/// <summary>Writes the fields kept outside SMarker into it (the SMarker the cache and the web API get).</summary>
		void store()
		{
			var o = new JsonData();
			o.SetJsonType(JsonType.Object);
			if (Camera != null)
			{
				var c = new JsonData();
				c["type"] = (int)Camera.Type;
				c["position"] = vec(Camera.Position);
				c["forward"] = vec(Camera.Forward);
				c["up"] = vec(Camera.Up);
				c["fov"] = (double)Camera.Fov;
				c["distance"] = (double)Camera.Distance;
				o["camera"] = c;
			}
			if (Selections != null)
			{
				var a = array();
				foreach (var s in Selections) a.Add(s.authoring_tool_id);
				o["selections"] = a;
			}
			var cuts = array();
			foreach (var p in Sectioncuts ?? new List<Plane>())
			{
				var j = new JsonData();
				j["normal"] = vec(p.normal);
				j["dist"] = (double)p.dist;
				cuts.Add(j);
			}
			o["sectioncuts"] = cuts;
			if (sheet != null)
			{
				var s = new JsonData();
				s["name"] = sheet.Name; s["number"] = sheet.Number; s["id"] = sheet.Id; s["guid"] = sheet.Guid;
				s["view_center"] = vec(sheet.ViewCenter); s["view_scale"] = (double)sheet.ViewScale; s["view_marker"] = vec(sheet.ViewMarker);
				s["port_id"] = sheet.PortId; s["position3d"] = vec(sheet.Position3d); s["is3d"] = sheet.Is3d;
				s["aspect"] = (double)sheet.Aspect; s["uuid"] = sheet.UUID;
				o["sheet"] = s;
			}
			var markups = array();
			foreach (var m in Markups ?? new List<Markup>()) markups.Add(markupToJson(m));
			o["markups"] = markups;
			var comments = array();
			foreach (var c in Comments)
			{
				var j = commentToJson(c);
				if (j != null) comments.Add(j);
			}
			o["comments"] = comments;
			var watchers = array();
			foreach (var w in Watchers) watchers.Add(w);
			o["watchers"] = watchers;
			o["deadline"] = Deadline.Ticks == 0 ? "" : Deadline.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
			o["visibility"] = (int)Visibility;
			_data.model = o;
			_data.clash = clash;
			if (snapshot != null)
				_data.snapshot = new SMarker.Snapshot { filename = snapshot.Filename, url = _data.snapshot != null ? _data.snapshot.url : null, data_original = bytes(snapshot.Data_original) };
		}

		/// <summary>Reads the fields kept in the SMarker (from the cache or the server) back into the issue.</summary>
		void load()
		{
			clash = _data.clash;
			if (_data.snapshot != null && (_data.snapshot.data_original != null || _data.snapshot.filename != null))
				snapshot = new Snapshot(_data.snapshot.filename, _data.snapshot.data_original == null ? null : new MemoryStream(_data.snapshot.data_original), null);
			var o = _data.model;
			if (o == null || !o.IsObject)
				return;
			JsonData v;
			if (o.TryGetValue("camera", out v) && v != null && v.IsObject)
				Camera = new CameraTransform((CameraTransform.CameraType)(int)v["type"], vec3(v["position"]), vec3(v["forward"]), vec3(v["up"]), (float)v["fov"], (float)v["distance"]);
			if (o.TryGetValue("selections", out v) && v != null && v.IsArray)
			{
				Selections = new List<Selection>();
				foreach (JsonData s in v) Selections.Add(new Selection((string)s));
			}
			if (o.TryGetValue("sectioncuts", out v) && v != null && v.IsArray)
				foreach (JsonData p in v) Sectioncuts.Add(new Plane(vec3(p["normal"]), (float)p["dist"]));
			if (o.TryGetValue("sheet", out v) && v != null && v.IsObject)
				sheet = new Sheet(str(v, "name"), str(v, "number"), (int)v["id"], str(v, "guid"), vec2(v["view_center"]), (float)v["view_scale"], vec2(v["view_marker"]),
					str(v, "port_id"), vec3(v["position3d"]), (bool)v["is3d"], (float)v["aspect"], str(v, "uuid"));
			if (o.TryGetValue("markups", out v) && v != null && v.IsArray)
				foreach (JsonData m in v) Markups.Add(markupFromJson(m));
			if (o.TryGetValue("comments", out v) && v != null && v.IsArray)
			{
				Comments.Clear();
				foreach (JsonData c in v) Comments.Add(commentFromJson(c));
			}
			if (o.TryGetValue("watchers", out v) && v != null && v.IsArray)
			{
				Watchers.Clear();
				foreach (JsonData w in v) Watchers.Add((string)w);
			}
			DateTime d;
			if (o.TryGetValue("deadline", out v) && v != null && v.IsString && DateTime.TryParse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d))
				Deadline = d;
			if (o.TryGetValue("visibility", out v) && v != null)
				Visibility = (VisibilityEnum)(int)v;
		}

		static JsonData commentToJson(Comment c)
		{
			var j = new JsonData();
			j["uuid"] = c.GUID.ToString();
			j["author"] = c.Reporter;
			j["created"] = c.Created.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
			j["order"] = c.Order;
			j["unread"] = c.Unread;
			j["posted"] = c.isPosted;
			var text = c as TextComment;
			var file = c as BaseAttachmentComment;
			if (text != null)
			{
				j["kind"] = "text";
				j["text"] = text.Text;
			}
			else if (file != null)
			{
				j["kind"] = c is MarkupsComment ? "markups" : "file";
				j["mime_type"] = file.MimeType;
				j["size"] = file.Size;
				j["filename"] = file.Filename;
				if (file.Url != null) j["url"] = file.Url;
				var data = bytes(file.Data_original);
				if (data != null) j["data"] = Convert.ToBase64String(data);
				var small = bytes(file.Data_small);
				if (small != null) j["small"] = Convert.ToBase64String(small);
				var mc = c as MarkupsComment;
				if (mc != null)
				{
					var a = array();
					foreach (var m in mc.Markups) a.Add(markupToJson(m));
					j["markups"] = a;
				}
			}
			else
				return null; // a DiffComment: made again from the changes it shows
			return j;
		}

		static Comment commentFromJson(JsonData j)
		{
			Comment c;
			string kind = str(j, "kind");
			if (kind == "text")
				c = new TextComment(str(j, "author"), str(j, "text"));
			else
			{
				JsonData v;
				var data = j.TryGetValue("data", out v) && v != null ? new MemoryStream(Convert.FromBase64String((string)v)) : null;
				var small = j.TryGetValue("small", out v) && v != null ? new MemoryStream(Convert.FromBase64String((string)v)) : null;
				long size = j.TryGetValue("size", out v) && v != null ? (long)v : 0;
				if (kind == "markups")
				{
					var markups = new List<Markup>();
					if (j.TryGetValue("markups", out v) && v != null && v.IsArray)
						foreach (JsonData m in v) markups.Add(markupFromJson(m));
					c = new MarkupsComment(str(j, "author"), markups, str(j, "mime_type"), size, str(j, "filename"), data, small);
				}
				else
					c = new AttachmentComment(str(j, "author"), str(j, "mime_type"), size, str(j, "filename"), data, small);
				((BaseAttachmentComment)c).Url = str(j, "url");
			}
			c.GUID = new Guid(str(j, "uuid"));
			DateTime d;
			if (DateTime.TryParse(str(j, "created"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d))
				c.Created = d;
			c.Order = (int)j["order"];
			c.Unread = (bool)j["unread"];
			c.isPosted = (bool)j["posted"];
			return c;
		}

		static JsonData markupToJson(Markup m)
		{
			var j = new JsonData();
			j["type"] = (int)m.type;
			if (m.rect != null)
			{
				var r = new JsonData();
				r["center"] = vec(m.rect.center); r["size"] = vec(m.rect.size); r["rotation"] = (double)m.rect.rotation;
				j["rect"] = r;
			}
			if (m.fill != null)
			{
				var f = new JsonData();
				f["color"] = m.fill.color; f["opacity"] = m.fill.opacity;
				j["fill"] = f;
			}
			if (m.stroke != null)
			{
				var s = new JsonData();
				s["color"] = m.stroke.color; s["line_type"] = m.stroke.lineType; s["width"] = (double)m.stroke.width;
				j["stroke"] = s;
			}
			if (m.text != null)
			{
				var t = new JsonData();
				t["text"] = m.text.text; t["color"] = m.text.color; t["size"] = (double)m.text.size; t["alignment"] = m.text.alignment;
				j["text"] = t;
			}
			if (m.arrow != null)
			{
				var a = new JsonData();
				a["start"] = vec(m.arrow.start); a["end"] = vec(m.arrow.end); a["size"] = (double)m.arrow.size;
				a["start_type"] = m.arrow.startType; a["end_type"] = m.arrow.endType;
				j["arrow"] = a;
			}
			var points = array();
			foreach (var p in m.points) points.Add(vec(p));
			j["points"] = points;
			return j;
		}

		static Markup markupFromJson(JsonData j)
		{
			JsonData v;
			MarkupRect rect = null;
			MarkupFill fill = null;
			MarkupStroke stroke = null;
			MarkupText text = null;
			MarkupArrow arrow = null;
			if (j.TryGetValue("rect", out v) && v != null)
				rect = new MarkupRect(vec2(v["center"]), vec2(v["size"]), (float)v["rotation"]);
			if (j.TryGetValue("fill", out v) && v != null)
				fill = new MarkupFill((int)v["color"], (int)v["opacity"]);
			if (j.TryGetValue("stroke", out v) && v != null)
				stroke = new MarkupStroke((int)v["color"], (int)v["line_type"], (float)v["width"]);
			if (j.TryGetValue("text", out v) && v != null)
				text = new MarkupText(str(v, "text"), (int)v["color"], (float)v["size"], (int)v["alignment"]);
			if (j.TryGetValue("arrow", out v) && v != null)
				arrow = new MarkupArrow(vec2(v["start"]), vec2(v["end"]), (float)v["size"], (int)v["start_type"], (int)v["end_type"]);
			var points = new List<Vector2>();
			if (j.TryGetValue("points", out v) && v != null && v.IsArray)
				foreach (JsonData p in v) points.Add(vec2(p));
			return new Markup((MarkupType)(int)j["type"], rect, fill, stroke, text, arrow, points);
		}

		/// <summary>A stream's whole content (its position kept), or null.</summary>
		internal static byte[] bytes(Stream s)
		{
			if (s == null)
				return null;
			long pos = s.CanSeek ? s.Position : 0;
			if (s.CanSeek) s.Position = 0;
			var ms = new MemoryStream();
			s.CopyTo(ms);
			if (s.CanSeek) s.Position = pos;
			return ms.ToArray();
		}

		static JsonData array()
		{
			var a = new JsonData();
			a.SetJsonType(JsonType.Array);
			return a;
		}

		static string str(JsonData o, string key)
		{
			JsonData v;
			return o.TryGetValue(key, out v) && v != null ? (string)v : null;
		}

		static JsonData vec(Vector3 v)
		{
			var a = array();
			a.Add((double)v.x); a.Add((double)v.y); a.Add((double)v.z);
			return a;
		}

		static JsonData vec(Vector2 v)
		{
			var a = array();
			a.Add((double)v.x); a.Add((double)v.y);
			return a;
		}

		static Vector3 vec3(JsonData a)
		{
			return new Vector3((float)a[0], (float)a[1], (float)a[2]);
		}

		static Vector2 vec2(JsonData a)
		{
			return new Vector2((float)a[0], (float)a[1]);
		}
	}
}
