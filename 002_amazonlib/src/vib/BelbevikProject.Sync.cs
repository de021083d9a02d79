/*
 * Moves project rows between the local SQLite database and the cloud for the v4 sync, in both
 * directions, and records which cloud files the project owns. SyncBody sorts a row's location file
 * names by kind. registerRowsForSync reads and writes table rows through reflection on public
 * properties and links foreign keys by uuid. registerFingerprintProjectFiles hashes the cloud
 * paths of files named in rows into CloudFileFingerprint records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using amazon.lib.db;

namespace amazon.lib
{
	// A row of the web API's project lists as the v4 sync stores it: the database row, and the files its location
	// names by kind (previews, documents, panoramas), whose cloud paths the project registers as its own.
	internal class SyncBody
	{
		public object row;
		public string image, pdf, json, panorama, image_uri;

		public object toRow() { return row; }

		internal static SyncBody Of(object row, byte[] location)
		{
			var body = new SyncBody { row = row };
			foreach (var l in vib.Project.Content.ParseLocations(location).items)
			{
				var name = l == null ? null : l.file_name;
				// Null entries and entries without a name are skipped.
				if (string.IsNullOrEmpty(name))
					continue;
				var lower = name.ToLowerInvariant();
				// "panorama" anywhere in the name wins over the extension, so "Room_Panorama.JPG"
				// is taken as a panorama, not an image; a later name of the same kind replaces an
				// earlier one.
				if (lower.Contains("panorama")) body.panorama = name;
				else if (lower.EndsWith(".pdf")) body.pdf = name;
				else if (lower.EndsWith(".json")) body.json = name;
				else if (lower.EndsWith(".jpg") || lower.EndsWith(".jpeg") || lower.EndsWith(".png")) body.image = body.image_uri = name;
			}
			return body;
		}
	}

	internal static class SyncJsonBodies
	{
		public static SyncBody toBody(this ContentJson j) { var r = j.get(); return SyncBody.Of(r, r.location); }
		/// <summary>
		/// Documents and document parts carry no location, so null is passed in its place.
		/// </summary>
		public static SyncBody toBody(this DocumentJson j) { return SyncBody.Of(j.get(), null); }
		public static SyncBody toBody(this DocumentContentJson j) { var r = j.get(); return SyncBody.Of(r, r.location); }
		public static SyncBody toBody(this DocumentPartJson j) { return SyncBody.Of(j.get(), null); }
		public static SyncBody toBody(this DocumentPartContentJson j) { var r = j.get(); return SyncBody.Of(r, r.location); }
	}

	internal partial class BelbevikProject
	{
		static object prop(object o, string name)
		{
			var p = o.GetType().GetProperty(name);
			// A missing property reads as null, so rows without a field such as revision_uuid skip
			// that link.
			return p == null ? null : p.GetValue(o, null);
		}

		static void setProp(object o, string name, object value)
		{
			var p = o.GetType().GetProperty(name);
			if (p != null)
				p.SetValue(o, value, null);
		}

		static string revisionColumn(string table)
		{
			// Documents and document parts are tied to the revision that created them and use a
			// different column.
			return table == "document" || table == "documentpart" ? "created_project_revision_id" : "project_revision_id";
		}

		int idByUuid(SQLiteConnection dbc, string table, string uuid)
		{
			// A null uuid gives 0 without a query; callers treat 0 as no row.
			return uuid == null ? 0 : dbc.ExecuteScalar<int>("SELECT id FROM " + table + " WHERE uuid = ?", uuid);
		}

		// Both ways of the v4 sync of a table. Rows to the cloud (the list is of the short ...JsonTo form): the rows
		// of the revision named by key are added to the list. Rows from the cloud (the list is of the full ...Json
		// form): each is stored (replacing the row of the same uuid), with its revision and owner found by uuid.
		void registerRowsForSync<TJson, TJsonTo, TRow>(SQLiteConnection dbc, string key, string table, List<TJsonTo> list, Func<TJson, object> toRow = null)
		{
			// The web API's "revision" table is the local project_rev table.
			if (table == "revision")
				table = "project_rev";
			// The direction is chosen by type: sending passes the same type for both parameters,
			// receiving passes two different types.
			if (typeof(TJson) != typeof(TJsonTo))
			{
				// When no revision has the key as its uuid, the list is left as it was.
				var rev = dbc.Table<vib.db.ProjectRev>().Where(r => r.uuid == key).FirstOrDefault();
				if (rev == null)
					return;
				var mapping = dbc.GetMapping(rowType(table));
				foreach (var row in dbc.Query(mapping, "SELECT * FROM " + table + " WHERE " + revisionColumn(table) + " = ?", rev.id))
				{
					// Part contents and document contents take their parent's uuid as a second
					// constructor argument, read from documentpart or document by the row's
					// foreign key.
					var ctor2 = typeof(TJsonTo).GetConstructor(new[] { row.GetType(), typeof(string) });
					if (ctor2 != null)
					{
						string parent = table == "documentpartcontent"
							? dbc.ExecuteScalar<string>("SELECT uuid FROM documentpart WHERE id = ?", prop(row, "document_part_id"))
							: dbc.ExecuteScalar<string>("SELECT uuid FROM document WHERE id = ?", prop(row, "document_id"));
						list.Add((TJsonTo)ctor2.Invoke(new[] { row, parent }));
					}
					else
						list.Add((TJsonTo)Activator.CreateInstance(typeof(TJsonTo), row));
				}
				return;
			}
			foreach (var item in list)
			{
				var json = (TJson)(object)item;
				// Without a converter, the json's public get method supplies the row; a SyncBody
				// returned by a converter is unwrapped to its row.
				var row = toRow != null ? toRow(json) : json.GetType().GetMethod("get").Invoke(json, null);
				if (row is SyncBody)
					row = ((SyncBody)row).row;
				var revUuid = (string)prop(json, "revision_uuid");
				// Links resolve only against rows already stored, so revisions must be stored
				// before documents, documents before parts, and parts before part contents, or the
				// id becomes 0.
				if (revUuid != null)
					setProp(row, revisionColumn(table), idByUuid(dbc, "project_rev", revUuid));
				var docUuid = (string)prop(json, "document_uuid");
				if (docUuid != null)
					setProp(row, "document_id", idByUuid(dbc, "document", docUuid));
				var partUuid = (string)prop(json, "document_part_uuid");
				if (partUuid != null)
					setProp(row, "document_part_id", idByUuid(dbc, "documentpart", partUuid));
				// Every revision received is stored on the main branch.
				if (row is vib.db.ProjectRev)
					((vib.db.ProjectRev)row).branch_type = vib.db.ProjectBranchType.main;
				// The uuid decides between update and insert, so receiving the same row twice
				// replaces it and never duplicates it.
				int existing = idByUuid(dbc, table, (string)prop(row, "uuid"));
				setProp(row, "id", existing);
				if (existing != 0)
					dbc.Update(row);
				else
					dbc.Insert(row);
			}
		}

		static Type rowType(string table)
		{
			switch (table)
			{
				case "content": return typeof(vib.db.Content);
				case "document": return typeof(vib.db.Document);
				case "documentcontent": return typeof(vib.db.DocumentContent);
				case "documentpart": return typeof(vib.db.DocumentPart);
				case "documentpartcontent": return typeof(vib.db.DocumentPartContent);
				// project_rev and any name not listed map to ProjectRev.
				default: return typeof(vib.db.ProjectRev);
			}
		}

		// registers as the project's own the cloud files of that kind that the rows name
		void registerFingerprintProjectFiles<TJson>(SQLiteConnection dbc, ref List<TJson> jsons, vib.Project.FileType fileType, params Func<SyncBody, string>[] files)
		{
			foreach (var json in jsons)
			{
				// The toBody overload is looked up by the json's exact runtime type.
				var body = (SyncBody)typeof(SyncJsonBodies).GetMethod("toBody", new[] { json.GetType() }).Invoke(null, new object[] { json });
				foreach (var f in files)
				{
					var name = f(body);
					if (string.IsNullOrEmpty(name))
						continue;
					// The path is lowercased before hashing, so names differing only in case give
					// the same fingerprint.
					var cloudPath = (Params.bucketName + "/" + MakePath(fileType, name)).ToLowerInvariant();
					var hash = (long)Hash.Long(cloudPath);
					// The hash is the lookup key, so a file named by several rows is recorded only
					// once.
					if (dbc.Find<CloudFileFingerprint>(hash) == null)
						dbc.Insert(new CloudFileFingerprint { hash = hash });
				}
			}
		}
	}
}
