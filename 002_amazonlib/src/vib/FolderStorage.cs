using System;
using System.IO;
using SQLite;

namespace vib
{
	// A project folder of the v4 format: its database (project.db, the vib.db tables) and its item files.
	public class FolderStorage : IDisposable
	{
		public const string DbFileName = "project.db";

		public string folder_path { get; private set; }
		public SQLiteConnection dbc { get; private set; }

		FolderStorage(string folder, bool create)
		{
			folder_path = folder;
			var dbPath = Path.Combine(folder, DbFileName);
			if (!create && !File.Exists(dbPath))
				throw new FileNotFoundException("no project database", dbPath);
			Utils.EnsureDirectory(folder);
			dbc = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, false);
			CreateTables(dbc);
		}

		public static FolderStorage Create(string folder) { return new FolderStorage(folder, true); }

		public static FolderStorage Open(string folder) { return new FolderStorage(folder, false); }

		public static bool Exists(string folder) { return File.Exists(Path.Combine(folder, DbFileName)); }

		// the tables, and one row of each project property
		public static void CreateTables(SQLiteConnection dbc)
		{
			dbc.CreateTable<db.ProjectRev>();
			dbc.CreateTable<db.ProjectProp>();
			dbc.CreateTable<db.Content>();
			dbc.CreateTable<db.Document>();
			dbc.CreateTable<db.DocumentContent>();
			dbc.CreateTable<db.DocumentPart>();
			dbc.CreateTable<db.DocumentPartContent>();
			dbc.CreateTable<db.ViewRow>();
			dbc.CreateTable<db.Import>();
			dbc.CreateTable<amazon.lib.CloudFileFingerprint>();
			foreach (db.ProjectPropType t in Enum.GetValues(typeof(db.ProjectPropType)))
				if (dbc.Find<db.ProjectProp>(t) == null)
					dbc.Insert(new db.ProjectProp { id = t });
		}

		public string FullPath(string relPath)
		{
			return Path.Combine(folder_path, relPath.Replace('\\', '/').TrimStart('/'));
		}

		public void Close()
		{
			if (dbc != null)
			{
				dbc.Close();
				dbc = null;
			}
		}

		public void Dispose() { Close(); }
	}
}
