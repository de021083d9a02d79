/*
 * Opens, and creates when missing, one SQLite file in a working folder and makes sure its three
 * tables exist. Every member locks the single connection, so calls from several threads run one at
 * a time. CAD links are always normalised before lookup or storage, so empty strings and relative
 * paths match their stored form. The static transaction helper is also used on project databases,
 * which is why it takes the connection as a parameter. Dispose closes the connection, and the
 * instance is unusable after it.
 */
using System;
using System.IO;
using System.Linq;
using SQLite;
using vib.db;

namespace vib
{
	// The working folder's own database (working.db in the working folder): the CAD files' links to projects,
	// the scheduled import's records, the viewers connected before.
	public class WorkingFolderDB : IDisposable
	{
		public const string FileName = "working.db";
		/// <summary>
		/// The one connection of this database; every method locks on this object before using it.
		/// </summary>
		readonly SQLiteConnection dbc;

		/// <summary>
		/// Uses the working folder from the global configuration.
		/// </summary>
		public WorkingFolderDB() : this(Utils.GlobalConfig.WorkingFolder) { }

		public WorkingFolderDB(string folder)
		{
			Utils.EnsureDirectory(folder);
			// The last argument is sqlite-net's storeDateTimeAsTicks, so DateTime columns such as
			// Import.date are stored as text rather than ticks.
			dbc = new SQLiteConnection(Path.Combine(folder, FileName), SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, false);
			// Runs on every open; sqlite-net only creates a missing table or adds missing columns,
			// and leaves existing rows as they are.
			dbc.CreateTable<ProjectLink>();
			dbc.CreateTable<Import>();
			dbc.CreateTable<ConnectedViewer>();
		}

		public amazon.lib.ResultInfo try_transaction_commit(Func<SQLiteConnection, amazon.lib.ResultInfo> action) { return transaction(dbc, action, false); }

		/// <summary>
		/// Runs the action and always rolls it back, whatever it returns.
		/// </summary>
		public amazon.lib.ResultInfo try_transaction_rollback(Func<SQLiteConnection, amazon.lib.ResultInfo> action) { return transaction(dbc, action, true); }

		// one transaction on a project's or the working folder's database: committed when the action succeeds and rollback is not asked
		internal static amazon.lib.ResultInfo transaction(SQLiteConnection dbc, Func<SQLiteConnection, amazon.lib.ResultInfo> action, bool rollback)
		{
			// Holding the lock for the whole transaction keeps other callers' statements from
			// landing inside it.
			lock (dbc)
			{
				dbc.BeginTransaction();
				try
				{
					var res = action(dbc);
					// A null result, a failed result or a requested rollback all undo the work;
					// the result is returned in every case.
					if (!rollback && res != null && res.IsSucceeded)
						dbc.Commit();
					else
						dbc.Rollback();
					return res;
				}
				catch
				{
					// An exception also undoes the work and then propagates to the caller.
					dbc.Rollback();
					throw;
				}
			}
		}

		// the link of the CAD file: by its id, else by its path
		public ProjectLink FindCadLink(string cad_id, string cad_file_path)
		{
			var key = new ProjectLink { cad_id = cad_id, cad_file_path = cad_file_path };
			// Stored links were normalised the same way, so "" and a relative path still match
			// their stored null and full path.
			key.Normalise();
			lock (dbc)
			{
				ProjectLink link = null;
				// The id takes priority: a file that moved but kept its id is still found by the
				// id.
				if (key.cad_id != null)
					link = dbc.Table<ProjectLink>().Where(l => l.cad_id == key.cad_id).FirstOrDefault();
				if (link == null && key.cad_file_path != null)
					link = dbc.Table<ProjectLink>().Where(l => l.cad_file_path == key.cad_file_path).FirstOrDefault();
				return link;
			}
		}

		// stores the link; relink: whether the CAD file was linked to another project before (null: new link)
		public void UpdateCadLink(ProjectLink link, out bool? relink)
		{
			link.Normalise();
			var old = FindCadLink(link.cad_id, link.cad_file_path);
			lock (dbc)
			{
				if (old == null)
				{
					relink = null;
					dbc.Insert(link);
					return;
				}
				// Example: the old link is to bucket A, folder P and the new one is to A, Q, so
				// relink is true; the same bucket and folder give false.
				relink = old.bucketName != link.bucketName || old.folderName != link.folderName;
				// Taking the old row's id makes Update overwrite that row instead of adding a
				// second link for the same file.
				link.id = old.id;
				dbc.Update(link);
			}
		}

		// whether a CAD file is linked to the project (its folder)
		public bool HasCadLink(string folderName)
		{
			lock (dbc)
				return dbc.Table<ProjectLink>().Where(l => l.folderName == folderName).Count() > 0;
		}

		public void DeleteCadLink(ProjectLink link)
		{
			// A link already carrying a row id is deleted directly; otherwise the row is looked up
			// by CAD id or path, and nothing happens when none is found.
			var old = link.id != 0 ? link : FindCadLink(link.cad_id, link.cad_file_path);
			if (old != null)
				lock (dbc)
					dbc.Delete<ProjectLink>(old.id);
		}

		public void AddPreviouslyConnectedViewer(string folderName, string revisionName)
		{
			lock (dbc)
			{
				// One row per folder and revision pair: reconnecting only refreshes its date.
				var old = dbc.Table<ConnectedViewer>().Where(v => v.folderName == folderName && v.revisionName == revisionName).FirstOrDefault();
				if (old != null)
				{
					old.date = DateTime.Now;
					dbc.Update(old);
				}
				else
					dbc.Insert(new ConnectedViewer { folderName = folderName, revisionName = revisionName, date = DateTime.Now });
			}
		}

		public void Dispose() { dbc.Close(); }
	}
}
