using System;
using System.Collections.Generic;

namespace vib
{
	// The project's people and documents as the viewer and the GUI show them: team members, misc files
	// (screenshots, tracks, views), sheets, tracks and CAD documents.
	public abstract partial class Project
	{
		public enum ContentSubtype
		{
			_ = 0, imgThumb, imgStilStream, tx, RASTER, VDF, Sheet, S_PV, JSON_FOLDER, WORKING_SHEET,
			TrackingInfo, TrackingSoundFile, NGT_UserInitiated,
		}

		public enum RequestImportModelResult { Ok, NoChanges, Error, Later, NoViewerOpened }

		// a member of the project's team; AccessLevel holds an amazon.lib.ProjectAccess value (-1: no rights yet)
		[Serializable]
		public class TeamUser
		{
			public int UserId;
			public int MemberId;
			public string EMail;
			public string FullName;
			public int AccessLevel = -1;
			public bool Invited;

			public override string ToString() { return string.Format("{0} <{1}> ({2})", FullName, EMail, AccessLevel); }
		}

		// a misc file of the project (screenshot, track, view, sheet) as the cloud lists it; type is its FileType's folder
		[Serializable]
		public class MiscFileItem
		{
			public int id;
			public string guid;
			public string title;
			public string type;
			public string previewImageLink;
			public string fullImageLink;
			public DateTime date;
			public long size;

			public override bool Equals(object obj)
			{
				var o = obj as MiscFileItem;
				return o != null && (guid != null ? guid == o.guid : id == o.id && title == o.title);
			}

			public override int GetHashCode() { return guid != null ? guid.GetHashCode() : id ^ (title ?? "").GetHashCode(); }
		}

		// orders screenshots by date, then by title
		public class ScreenshotComparer : IComparer<MiscFileItem>
		{
			public int Compare(MiscFileItem x, MiscFileItem y)
			{
				int c = x.date.CompareTo(y.date);
				return c != 0 ? c : string.CompareOrdinal(x.title, y.title);
			}
		}

		// a document of the project: its id, its path in the documents tree, when it was created
		public interface IDocument
		{
			string UUID { get; }
			string path { get; }
			DateTime created { get; }
		}

		public abstract class Document : IDocument
		{
			public string UUID { get; set; }
			public string path { get; set; }
			public DateTime created { get; set; }
			public string Name { get { return path == null ? null : path.Substring(path.LastIndexOf('/') + 1); } }

			public override string ToString() { return path ?? UUID; }
		}

		// a 2D sheet; its body (the drawing) comes in one of several forms
		public class Sheet : Document
		{
			public enum BodyTypeEnum { LEGACY, Tiles, Tiled, SVG, Pages, COLLADA, BULL_SHEET, VDF_ESX_6_5 }

			public BodyTypeEnum BodyType;
			public int PageNumber;
			public float ViewScale = 1f;
			public bool Is3d;
		}

		// a recorded camera track (video tour)
		public class Track : Document
		{
			public float duration;
		}

		// a camera position saved in the project
		[Serializable]
		public class ViewPoint
		{
			public string UUID;
			public string title;
			public Vector3 position;
			public Vector3 direction;
			public Vector3 up;
		}

		// what changed in a document, for the documents-list events
		public class DocumentChange
		{
			[Flags]
			public enum Fields { None = 0, NAME = 1, CONTENT = 2, Body = 4 }

			public IDocument doc;
			public Fields fields;

			public string UUID { get { return doc == null ? null : doc.UUID; } }
		}

		// the scene's properties as the viewer shows them
		[Serializable]
		public class ViewerSceneProps
		{
			public string title;
			public string author;
			public DateTime date;
			public long size;
		}
	}
}
