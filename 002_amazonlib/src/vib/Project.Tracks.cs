/*
 * Adding a track writes its JSON info, an optional copy of its sound and a JPEG preview under the
 * branch folder, all named by the new document's uuid. It then records the document with TRACK
 * content, reloads it and tells listeners.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace vib
{
	// The video tracks a v4 project keeps (the viewer's track recorder): each a document (db.Document of type TRACK)
	// whose body is the track's info (its frames, JSON), its sound and its first frame's picture, kept under the branch
	// folder's "tracks".
	public abstract partial class Project
	{
		// a track's files: its info (the first path: the one a track's duration is read from), its sound, its picture
		public class TrackContent : CadContent
		{
			public TrackContent(Project project, int id, db.DocumentContentType type, db.DocumentContentSubType subType, byte[] location, db.Responce responce = null)
				: base(project, id, type, subType, location, responce)
			{
				subtypes = new[] { ContentSubtype.TrackingInfo, ContentSubtype.TrackingSoundFile, ContentSubtype.imgThumb };
			}
		}

		// a track of that title added to the project: its info (JSON), its sound file (none: null or no file) and its
		// first frame's picture (JPEG)
		public Track Prj4_AddTrack(string title, string info, string soundPath, byte[] preview)
		{
			var row = newDocument(db.DocumentType.TRACK, title);
			var dir = Path.Combine(Prj4_currentBranchFolderPath(), "tracks");
			Utils.EnsureDirectory(dir);
			// The sound keeps its extension, so rec.wav becomes <uuid>.wav; an empty path or a
			// missing file means the track has no sound.
			var sound = string.IsNullOrEmpty(soundPath) || !File.Exists(soundPath) ? null : row.uuid + Path.GetExtension(soundPath);
			File.WriteAllText(Path.Combine(dir, row.uuid + ".json"), info);
			if (sound != null)
				File.Copy(soundPath, Path.Combine(dir, sound), true);
			File.WriteAllBytes(Path.Combine(dir, row.uuid + ".jpg"), preview);
			var files = new List<vim.ItemLocation>();
			foreach (var name in new[] { row.uuid + ".json", sound, row.uuid + ".jpg" })
				files.Add(name == null ? new vim.ItemLocation() : Utils.LocalItemLocation("tracks/" + name, Prj4_currentBranchFolderPath()));
			insertDocument(row, db.DocumentContentSubType.TRACK, files);
			var track = loadTrack(row);
			raise(OnDocumentListAdded, new List<IDocument> { track });
			return track;
		}
	}
}
