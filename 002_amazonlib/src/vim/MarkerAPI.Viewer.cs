using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using LitJson;

namespace vim
{
	/// <summary>The issue tracker as the viewer uses it: the open project's issues as Marker objects, their team, tags and permissions.</summary>
	public partial class MarkerAPI
	{
		public event Action OnTeamChanged;
		public event Action OnTagsChanged;
		public event Action OnPermissionsChanged;
		public event Action OnMarkersChanged;
		public event Action<List<Marker>> OnMarkersAdded;
		public event Action<Marker> OnMarkerDeleted;
		public event Action<Marker, Marker.Field> OnMarkerChanged;
		public event Action<Marker, List<Marker.Comment>> OnMarkerAddedComments;

		readonly List<Marker> loaded = new List<Marker>();
		readonly List<string> tags = new List<string>();
		List<vib.Project.TeamUser> team = new List<vib.Project.TeamUser>();
		SPermissions permissions;

		/// <summary>The issues of the open project (read from its cache on opening).</summary>
		public void GetAllLoaded(out List<Marker> markers)
		{
			if (loaded.Count == 0 && cache != null)
				foreach (var m in cache.Markers)
					loaded.Add(new Marker(m));
			markers = new List<Marker>(loaded);
		}

		public void GetTeam(out List<vib.Project.TeamUser> users)
		{
			users = new List<vib.Project.TeamUser>(team);
		}

		/// <summary>The project's tags: those added and those the issues carry.</summary>
		public void GetTags(ref List<string> list)
		{
			if (list == null) list = new List<string>();
			list.Clear();
			foreach (var t in tags)
				if (!list.Contains(t)) list.Add(t);
			foreach (var m in loaded)
				foreach (var t in m.Tags)
					if (!list.Contains(t)) list.Add(t);
		}

		public void AddTags(List<string> list)
		{
			foreach (var t in list)
				if (!tags.Contains(t)) tags.Add(t);
			Exec(new SMarkerOperation { code = SMarkerOperation.Code.AssignTags, tags = new List<string>(tags) }, null);
			fire(OnTagsChanged);
		}

		/// <summary>Adds a new issue (with its screenshot and markups as the first comment).</summary>
		public void Add(Marker marker, Marker.MarkupsComment comment)
		{
			loaded.Add(marker);
			if (comment != null)
				marker.Comments.Add(comment);
			Exec(new SMarkerOperation { code = SMarkerOperation.Code.MarkerAdd, in_marker = marker.data }, (res, done) =>
			{
				// the number is the server's
				if (res != Result.Ok || done.out_marker == null) return;
				marker.data.id = done.out_marker.id;
				var ev = OnMarkerChanged;
				if (ev != null) ev(marker, Marker.Field.NONE);
			});
			if (comment != null)
				cacheOnly(marker, new List<Marker.Comment> { comment });
		}

		/// <summary>Adds an issue a CAD application made (a clash of its tests).</summary>
		public void Add(SMarker cad, Marker.MarkupsComment comment)
		{
			var marker = new Marker(cad.guid, cad.reporter, cad.camera == null ? null : new Marker.CameraTransform(cad.version, cad.camera), null,
				cad.getSelections(), cad.getSectioncuts(cad.version), cad.sheet == null ? null : new Marker.Sheet(cad.version, cad.sheet), cad.clash, null)
			{ Title = cad.title };
			Add(marker, comment);
			var ev = OnMarkersAdded;
			if (ev != null) ev(new List<Marker> { marker });
		}

		/// <summary>Comments made now get the time they are sent at.</summary>
		public void UpdateCreatedTime(List<Marker.Comment> comments)
		{
			var now = DateTime.UtcNow;
			foreach (var c in comments)
				c.Created = now;
		}

		public void AddComments(Marker marker, List<Marker.Comment> comments)
		{
			cacheOnly(marker, comments);
			var list = comments.ConvertAll(toSComment);
			Exec(new SMarkerOperation { code = SMarkerOperation.Code.CommentAdds, in_marker = marker.data, in_comments = list }, (res, done) =>
			{
				if (res == Result.Ok)
					foreach (var c in comments) c.isPosted = true;
			});
			var ev = OnMarkerAddedComments;
			if (ev != null) ev(marker, comments);
		}

		void cacheOnly(Marker marker, List<Marker.Comment> comments)
		{
			int order = marker.Comments.FindAll(k => !comments.Contains(k)).Count;
			foreach (var c in comments)
			{
				c.Order = order++;
				if (!marker.Comments.Contains(c)) marker.Comments.Add(c);
			}
		}

		static SMarker.Comment toSComment(Marker.Comment c)
		{
			var s = new SMarker.Comment { guid = c.GUID.ToString(), author = c.Reporter, order = c.Order, created = c.Created };
			var text = c as Marker.TextComment;
			var file = c as Marker.BaseAttachmentComment;
			if (text != null)
				s.text = text.Text;
			else if (file != null)
			{
				s.type = c is Marker.MarkupsComment ? SMarker.Comment.CommentType.Markup
					: file.MimeType != null && file.MimeType.StartsWith("image/") ? SMarker.Comment.CommentType.Image : SMarker.Comment.CommentType.File;
				s.filename = file.Filename;
				s.mime_type = file.MimeType;
				s.data_original = Marker.bytes(file.Data_original);
			}
			return s;
		}

		public void Delete(Marker marker)
		{
			loaded.Remove(marker);
			Exec(new SMarkerOperation { code = SMarkerOperation.Code.MarkerDelete, in_marker = marker.data }, null);
			var ev = OnMarkerDeleted;
			if (ev != null) ev(marker);
		}

		/// <summary>Sends the changed fields (send: to the server too, not only to the cache).</summary>
		public void Change(Marker marker, bool send)
		{
			marker.data.version++;
			marker.data.last_changes = DateTime.UtcNow;
			if (send)
				Exec(new SMarkerOperation { code = SMarkerOperation.Code.MarkerSync, in_marker = marker.data }, null);
			else if (cache != null)
				cache.Apply(new SMarkerOperation { code = SMarkerOperation.Code.MarkerSync, in_marker = marker.data });
			var ev = OnMarkerChanged;
			if (ev != null) ev(marker, Marker.Field.NONE);
		}

		/// <summary>Whether the user may do op on the issue (on any issue when marker is null): the project's permissions, by author/assignee/member.</summary>
		public bool IsEnable(Marker marker, Marker.OP op)
		{
			if (readOnly)
				return false;
			if (permissions == null || (int)op >= permissions.ops.Count)
				return true;
			var p = permissions.ops[(int)op];
			if (p.user || marker == null)
				return p.user || p.author || p.assigned;
			string me = UserInfo.CurrentUserEMail;
			return (p.author && marker.Reporter == me) || (p.assigned && marker.Assigned == me);
		}

		public void Readed(Marker marker)
		{
			if (!marker.Unread)
				return;
			marker.Unread = false;
			Exec(new SMarkerOperation { code = SMarkerOperation.Code.MarkerRead, in_marker = marker.data }, null);
		}

		public void ReadedComments(Marker marker)
		{
			foreach (var c in marker.Comments)
				c.Unread = false;
			marker.UnreadComments = 0;
			Exec(new SMarkerOperation { code = SMarkerOperation.Code.CommentGets, in_marker = marker.data, comments_readed = marker.Comments.Count }, null);
		}

		/// <summary>Reads the comments that are not here yet; progress(result, percent, marker).</summary>
		public void SyncComments(Marker marker, Action<amazon.lib.Result, int, Marker> progress)
		{
			var op = new SMarkerOperation { code = SMarkerOperation.Code.CommentFastGet, in_marker = marker.data, from_last_order_comments = marker.Comments.Count };
			Exec(op, (res, done) =>
			{
				if (res == Result.Ok && done.out_comments != null)
				{
					var added = new List<Marker.Comment>();
					foreach (var c in done.out_comments)
					{
						if (marker.Comments.Exists(k => k.GUID == new Guid(c.guid))) continue;	// an overlapping sync's
						// a file's comment keeps its address: its content is downloaded when it is asked for (RequestAttachment)
						var a = c.type == SMarker.Comment.CommentType.File || c.type == SMarker.Comment.CommentType.Image || c.type == SMarker.Comment.CommentType.Markup
							? new Marker.AttachmentComment(c.author, c.mime_type, 0, c.filename, null, null) { Url = c.url }
							: (Marker.Comment)new Marker.TextComment(c.author, c.text);
						a.GUID = new Guid(c.guid); a.Created = c.created; a.Unread = true;
						added.Add(a);
					}
					cacheOnly(marker, added);
					marker.UnreadComments += added.Count;
					var ev = OnMarkerAddedComments;
					if (ev != null && added.Count > 0) ev(marker, added);
				}
				if (progress != null) progress(res, 100, marker);
			});
		}

		/// <summary>Asks the server again for the project's team and permissions.</summary>
		public void TeamAndPermissionUpdate()
		{
			if (web == null || projectReference == null)
				return;
			web.Request_ProjectTeam(projectReference, (res, reference, users) =>
			{
				if (res != Result.Ok || users == null) return;
				team = users;
				fire(OnTeamChanged);
			});
			web.Request_ProjectPermissions(projectReference, (res, reference, perms) =>
			{
				if (res != Result.Ok) return;
				permissions = perms;
				fire(OnPermissionsChanged);
			});
		}

		/// <summary>A local project went to the cloud: its issues go to the cloud project's cache.</summary>
		public void ConvertLocalToCloud(vib.ProjectReference reference)
		{
			var local = new Cache();
			local.OpenProject(projectReference ?? reference);
			local.CopyToFolder(reference.FolderName);
		}

		/// <summary>Reads issues written by ExportFile (.vimmrk) into the open project.</summary>
		public void Import(string path)
		{
			var list = JsonMapper.ToObject(File.ReadAllText(path, Encoding.UTF8));
			addImported(SMarker.ListFromJson(list));
		}

		/// <summary>Reads the topics of a BCF archive (markup.bcf of each topic folder) as issues; withComments: their comments too.</summary>
		public void ImportFromBCF(string path, bool withComments)
		{
			var read = new List<SMarker>();
			using (var zip = new ZipFile(path))
				foreach (ZipEntry e in zip)
				{
					if (!e.IsFile || !e.Name.EndsWith("markup.bcf", StringComparison.OrdinalIgnoreCase))
						continue;
					var doc = new System.Xml.XmlDocument();
					doc.Load(zip.GetInputStream(e));
					var topic = doc.SelectSingleNode("//Topic") as System.Xml.XmlElement;
					if (topic == null) continue;
					read.Add(new SMarker
					{
						guid = topic.GetAttribute("Guid"),
						title = text(topic, "Title"),
						reporter = text(topic, "CreationAuthor"),
						assigned = text(topic, "AssignedTo"),
						created = DateTime.UtcNow,
					});
				}
			addImported(read);
		}

		static string text(System.Xml.XmlNode node, string name)
		{
			var n = node.SelectSingleNode(name);
			return n == null ? null : n.InnerText;
		}

		void addImported(List<SMarker> list)
		{
			var added = new List<Marker>();
			foreach (var s in list)
			{
				if (loaded.Exists(m => m.GUID.ToString() == s.guid)) continue;
				var m = new Marker(s);
				loaded.Add(m);
				added.Add(m);
				Exec(new SMarkerOperation { code = SMarkerOperation.Code.MarkerAdd, in_marker = s }, null);
			}
			var ev = OnMarkersAdded;
			if (ev != null && added.Count > 0) ev(added);
		}

		/// <summary>Gets a file of an issue's comment (small: its small copy) to a local file; answer(ACTION_COMPLETE, file path) once it is there.</summary>
		public void RequestAttachment(Marker marker, Marker.Comment comment, bool small, Action<amazon.lib.Result, string> answer, bool force)
		{
			var file = comment as Marker.BaseAttachmentComment;
			var stream = file == null ? null : small && file.Data_small != null ? file.Data_small : file.Data_original;
			if (stream == null && file != null && !string.IsNullOrEmpty(file.Url) && web != null)
			{
				// another user's file: downloaded from its address once (the same file for the small copy)
				string dir = Path.Combine(Cache.FolderStorage.folder_path, "attachments", marker.GUID.ToString());
				string path = Path.Combine(dir, Path.GetFileName(comment.GUID + "_" + file.Filename));
				Directory.CreateDirectory(dir);
				if (File.Exists(path) && !force)
					answer(amazon.lib.Result.ACTION_COMPLETE, path);
				else
					web.Request_DownloadFile(file.Url, path, res => answer(res == Result.Ok ? amazon.lib.Result.ACTION_COMPLETE : amazon.lib.Result.NotFound, res == Result.Ok ? path : null));
				return;
			}
			if (file == null || stream == null)
			{
				answer(amazon.lib.Result.NotFound, null);
				return;
			}
			answer(amazon.lib.Result.ACTION_COMPLETE, save(marker, (small ? "small_" : "") + comment.GUID + "_" + file.Filename, stream, force));
		}

		/// <summary>Gets an issue's snapshot (small: its small copy) to a local file; answer(ACTION_COMPLETE, file path) once it is there.</summary>
		public void RequestSnapshot(Marker marker, bool small, Action<amazon.lib.Result, string> answer)
		{
			var s = marker.snapshot;
			var stream = s == null ? null : small && s.Data_small != null ? s.Data_small : s.Data_original;
			if (stream == null)
			{
				answer(amazon.lib.Result.NotFound, null);
				return;
			}
			answer(amazon.lib.Result.ACTION_COMPLETE, save(marker, (small ? "small_" : "") + s.Filename, stream, false));
		}

		static string save(Marker marker, string name, Stream stream, bool force)
		{
			string dir = Path.Combine(Cache.FolderStorage.folder_path, "attachments", marker.GUID.ToString());
			string path = Path.Combine(dir, Path.GetFileName(name));
			if (force || !File.Exists(path))
			{
				Directory.CreateDirectory(dir);
				stream.Position = 0;
				using (var f = File.Create(path))
					stream.CopyTo(f);
			}
			return path;
		}

		bool readOnly;

		static void fire(Action ev)
		{
			if (ev != null) ev();
		}

		/// <summary>Issue operations another app sent (the GUI's imported clashes): done here, kept in the cache's log of changes.</summary>
		public void ApplyOperations(List<SMarkerOperation> ops)
		{
			if (cache == null)
				return;
			foreach (var op in ops)
				cache.Apply(op, true);
			markersChanged();
		}

		/// <summary>Another app (the GUI) wrote the open project's cache: read it again, this app's own logged operations on top.</summary>
		public void ReloadCache()
		{
			if (cache == null)
				return;
			var own = new List<SMarkerOperation>(cache.getLogChanges());
			cache.getLogChanges().Clear();
			cache.OpenProject(projectReference);
			ApplyOperations(own);
		}

		/// <summary>The cache changed (a synchronisation, another user's operation): the issues shown are read in again,
		/// new ones added, new comments and tags handed on.</summary>
		void markersChanged()
		{
			if (cache == null)
			{
				fire(OnMarkersChanged);
				return;
			}
			var added = new List<Marker>();
			var comments = new List<KeyValuePair<Marker, List<Marker.Comment>>>();
			List<string> tagsBefore = null, tagsAfter = null;
			GetTags(ref tagsBefore);
			foreach (var s in cache.Markers)
			{
				var m = loaded.Find(x => x.GUID.ToString() == s.guid);
				if (m == null)
				{
					m = new Marker(s);
					loaded.Add(m);
					added.Add(m);
					continue;
				}
				var known = new HashSet<Guid>(m.Comments.ConvertAll(c => c.GUID));
				m.Refresh(s);
				var fresh = m.Comments.FindAll(c => !known.Contains(c.GUID));
				m.UnreadComments += fresh.FindAll(c => c.Reporter != UserInfo.CurrentUserEMail).Count;	// other users' comments are unread here
				if (fresh.Count > 0)
					comments.Add(new KeyValuePair<Marker, List<Marker.Comment>>(m, fresh));
			}
			fire(OnMarkersChanged);
			var ev = OnMarkersAdded;
			if (ev != null && added.Count > 0) ev(added);
			var evc = OnMarkerAddedComments;
			if (evc != null)
				foreach (var p in comments) evc(p.Key, p.Value);
			GetTags(ref tagsAfter);
			if (!tagsBefore.SequenceEqual(tagsAfter))
				fire(OnTagsChanged);	// the issues brought other tags
		}

		/// <summary>Writes issues to a file (.vimmrk: JSON; BCF: a zip with a markup.bcf per topic), or, made without a path,
		/// brings the open project's issues into its cache; progress(0..1) returns false to stop, finish(result) at the end.</summary>
		public class ExportFile
		{
			public float progress;
			volatile bool cancel;

			public ExportFile(Func<float, bool> onProgress, Action<amazon.lib.Result> finish)
			{
				var api = Marker.api;
				if (api.cache == null)
				{
					finish(amazon.lib.Result.Failed);
					return;
				}
				api.FlushCache();
				progress = 1;
				finish(onProgress(1) && !cancel ? amazon.lib.Result.OK : amazon.lib.Result.Canceled);
			}

			public ExportFile(List<Marker> markers, bool bcf, string path, Func<float, bool> onProgress, Action<amazon.lib.Result> finish)
			{
				try
				{
					if (bcf)
						using (var zip = new ZipOutputStream(File.Create(path)))
							for (int i = 0; i < markers.Count && !cancel; i++)
							{
								var m = markers[i];
								zip.PutNextEntry(new ZipEntry(m.GUID + "/markup.bcf"));
								var xml = string.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Markup><Topic Guid=\"{0}\"><Title>{1}</Title><CreationAuthor>{2}</CreationAuthor><AssignedTo>{3}</AssignedTo></Topic></Markup>",
									m.GUID, esc(m.Title), esc(m.Reporter), esc(m.Assigned));
								var bytes = Encoding.UTF8.GetBytes(xml);
								zip.Write(bytes, 0, bytes.Length);
								if (!step(i, markers.Count, onProgress)) break;
							}
					else
					{
						var sb = new StringBuilder("[");
						for (int i = 0; i < markers.Count && !cancel; i++)
						{
							sb.Append(i == 0 ? "" : ",").Append(SMarker.ToJson(markers[i].data, true, true));
							if (!step(i, markers.Count, onProgress)) break;
						}
						File.WriteAllText(path, sb.Append(']').ToString(), Encoding.UTF8);
					}
					finish(cancel ? amazon.lib.Result.Canceled : amazon.lib.Result.OK);
				}
				catch (IOException)
				{
					finish(amazon.lib.Result.Failed);
				}
				progress = 1;
			}

			bool step(int i, int count, Func<float, bool> onProgress)
			{
				progress = (i + 1) / (float)count;
				if (!onProgress(progress)) cancel = true;
				return !cancel;
			}

			static string esc(string s)
			{
				return System.Security.SecurityElement.Escape(s ?? string.Empty);
			}

			public void Cancel()
			{
				cancel = true;
			}
		}
	}
}
