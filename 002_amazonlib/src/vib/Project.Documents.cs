using System;
using System.Collections.Generic;

namespace vib
{
	// Documents of a v4 project (db.Document rows): sheets, tracks and CAD files; path is the document's place in
	// the documents tree (folders, then its name).
	public abstract partial class Project
	{
		public interface IDocument
		{
			string UUID { get; }
			List<string> path { get; }
			DateTime created { get; }
		}

		// a document; as a row it is the db.Document it was made from
		public class Document : db.Document, IDocument
		{
			public Project project;
			public string UUID { get { return uuid; } }
			[SQLite.Ignore] public List<string> path { get; set; }
			[SQLite.Ignore] public DateTime created { get; set; }

			public Document() { path = new List<string>(); }

			public string Name { get { return path == null || path.Count == 0 ? null : path[path.Count - 1]; } }

			public override string ToString() { return path == null ? UUID : string.Join("/", path.ToArray()); }
		}

		// a 2D sheet; its body (the drawing) comes in one of several forms
		public class Sheet : Document
		{
			public enum BodyTypeEnum { LEGACY, Tiles, Tiled, SVG, Pages, COLLADA, BULL_SHEET, VDF_ESX_6_5 }

			public BodyTypeEnum BodyType;
			public IContent Body;
			public int PageNumber;
			public float ViewScale = 1f;
			public bool Is3d;
		}

		// a recorded camera track (video tour): its info and its sound
		public class Track : Document
		{
			public IContent Body;
		}

		// a CAD file of the project: its scene (body), its properties, the user's properties
		public class Cad : Document
		{
			public CadContent body;
			public CadContent property;
			public CadContent user_property;
			// the links of the CAD file's scene (its scene tree)
			public vim.LinkLocation link;
			public db.Responce link_responce;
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
	}
}
