// Part of the cloud stand-in (see CloudServer.cs): a new project (project/create), the storage credentials for a
// project (project/getAccess: the storage, npm s3rver, takes its own S3RVER key), and the revisions as a commit
// sends them (project/addRevision, the rows of project/addContents, addDocuments, addDocumentContents,
// addDocumentParts, addDocumentPartContents, then project/commitRevision, which numbers it and adds it to the
// project's "revisions" in projects.json) and a sync reads them (project/getContents, ...: the rows of the committed
// revisions from..to, each with its revision_uuid). Numbers on the wire count from 0, as in ProjectListApi.cs. revisions.json: {"project_id", "uuid", "notes", "description",
// "project_version", "home_viewpoint_uuid", "number" (0 until committed), "rows": {"content": [...], ...}}.
using System;
using System.Linq;
using LitJson;

namespace Cloud
{
	static class ProjectCommitApi
	{
		static readonly string[] tables = { "content", "document", "documentcontent", "documentpart", "documentpartcontent" };

		/// <summary>The project the account owns or is a member of (else the cloud's "not found").</summary>
		static JsonData project(JsonData projects, string id, Account account)
		{
			var r = projects.Cast<JsonData>().FirstOrDefault(p => (string)p["id"] == id);
			if (r == null || (int)r["owner"] != account.Id && !r["members"].Cast<JsonData>().Any(m => (int)m == account.Id))
				throw new ApiException(amazon.lib.Result.KEY_NOT_FOUND, "no project " + id);
			return r;
		}

		/// <summary>The storage's key for the session (its token as the session's).</summary>
		static JsonData credentials(Call call)
		{
			var data = new JsonData();
			data["AccessKeyId"] = "S3RVER";
			data["SecretAccessKey"] = "S3RVER";
			data["SessionToken"] = call.Store.TokenOfTicket(call["ticket"]);
			data["Region"] = "local";
			return data;
		}

		/// <summary>A new project of the account, its title, on a licence the account is a member of: its id and the
		/// storage credentials for it.</summary>
		[Api("project/create")]
		static JsonData Create(Call call)
		{
			var account = call.User;
			string title = call.Require("title"), lid = call.Require("lid");
			var license = call.Store.License(lid);
			if (license == null || !license["members"].Cast<JsonData>().Any(m => string.Equals((string)m, account.Email, StringComparison.OrdinalIgnoreCase)))
				throw new ApiException(amazon.lib.Result.LicenseError, "no licence " + lid + " for " + account.Email);
			string id = "p-" + Guid.NewGuid().ToString("N").Substring(0, 12);
			call.Store.UpdateRecords("projects", records =>
			{
				var r = new JsonData();
				r["id"] = id;
				r["title"] = title;
				r["owner"] = account.Id;
				r["members"] = new JsonData();
				r["members"].SetJsonType(JsonType.Array);
				r["license"] = lid;
				r["created"] = DateTime.UtcNow.ToString("s");
				r["revisions"] = new JsonData();
				r["revisions"].SetJsonType(JsonType.Array);
				return records.Add(r);
			});
			CloudServer.Log("project created: " + id + " '" + title + "' by " + account.Email);
			var data = new JsonData();
			data["id"] = id;
			data["credentials"] = credentials(call);
			return data;
		}

		[Api("project/getAccess")]
		static JsonData GetAccess(Call call)
		{
			project(call.Store.ReadRecords("projects"), call.Require("project_id"), call.User);
			return credentials(call);
		}

		/// <summary>A revision to come (numbered by its commit).</summary>
		[Api("project/addRevision")]
		static JsonData AddRevision(Call call)
		{
			string id = call.Require("project_id");
			project(call.Store.ReadRecords("projects"), id, call.User);
			call.Store.UpdateRecords("revisions", records =>
			{
				var r = new JsonData();
				r["project_id"] = id;
				foreach (var field in new[] { "uuid", "notes", "description", "project_version" })
					r[field] = call[field] ?? string.Empty;
				r["number"] = 0;
				r["rows"] = new JsonData();
				foreach (var table in tables)
				{
					r["rows"][table] = new JsonData();
					r["rows"][table].SetJsonType(JsonType.Array);
				}
				return records.Add(r);
			});
			return null;
		}

		static JsonData revision(JsonData records, string uuid)
		{
			var r = records.Cast<JsonData>().FirstOrDefault(x => (string)x["uuid"] == uuid);
			if (r == null)
				throw new ApiException(amazon.lib.Result.KEY_NOT_FOUND, "no revision " + uuid);
			return r;
		}

		/// <summary>Rows of a revision not yet committed ("data": a JSON list), kept as sent.</summary>
		static JsonData addRows(Call call, string table)
		{
			var account = call.User;
			var rows = JsonMapper.ToObject(call.Require("data"));
			call.Store.UpdateRecords("revisions", records =>
			{
				var r = revision(records, call.Require("revision_uuid"));
				if ((int)r["number"] != 0)
					throw new ApiException(amazon.lib.Result.InvalidState, "revision " + (string)r["uuid"] + " is committed");
				foreach (JsonData row in rows)
					r["rows"][table].Add(row);
				return r;
			});
			return null;
		}

		[Api("project/addContents")]
		static JsonData AddContents(Call call) { return addRows(call, "content"); }

		[Api("project/addDocuments")]
		static JsonData AddDocuments(Call call) { return addRows(call, "document"); }

		[Api("project/addDocumentContents")]
		static JsonData AddDocumentContents(Call call) { return addRows(call, "documentcontent"); }

		[Api("project/addDocumentParts")]
		static JsonData AddDocumentParts(Call call) { return addRows(call, "documentpart"); }

		[Api("project/addDocumentPartContents")]
		static JsonData AddDocumentPartContents(Call call) { return addRows(call, "documentpartcontent"); }

		/// <summary>The revision (its uuid as the "project_id") gets the project's next number and its author; the
		/// project lists it.</summary>
		[Api("project/commitRevision")]
		static JsonData CommitRevision(Call call)
		{
			var account = call.User;
			string uuid = call.Require("project_id");
			var now = DateTime.UtcNow.ToString("s");
			int number = call.Store.UpdateRecords("revisions", records =>
			{
				var r = revision(records, uuid);
				string id = (string)r["project_id"];
				int next = 1 + records.Cast<JsonData>().Where(x => (string)x["project_id"] == id).Max(x => (int)x["number"]);
				call.Store.UpdateRecords("projects", projects =>
				{
					var p = project(projects, id, account);
					var rev = new JsonData();
					rev["number"] = next;
					rev["uuid"] = uuid;
					rev["description"] = (string)r["description"];
					rev["comment"] = (string)r["notes"];
					rev["author"] = account.Id;
					rev["created"] = now;
					p["revisions"].Add(rev);
					p["updated"] = now;
					return p;
				});
				r["number"] = next;
				r["home_viewpoint_uuid"] = call["home_viewpoint_uuid"] ?? string.Empty;
				return next;
			});
			CloudServer.Log("revision " + number + " committed: " + uuid + " by " + account.Email);
			var data = new JsonData();
			data["number"] = number - 1;
			data["author"] = new JsonData();
			data["author"]["email"] = account.Email;
			data["created"] = now;
			return data;
		}

		/// <summary>The rows of a table that the project's committed revisions from..to hold, each with its revision's
		/// uuid, on one page.</summary>
		static JsonData getRows(Call call, string table)
		{
			string id = call.Require("project_id");
			project(call.Store.ReadRecords("projects"), id, call.User);
			int from, to;
			int.TryParse(call["from"], out from);
			if (!int.TryParse(call["to"], out to))
				to = int.MaxValue;
			var list = new JsonData();
			list.SetJsonType(JsonType.Array);
			if (call["page"] == null || call["page"] == "0")
				foreach (var r in call.Store.ReadRecords("revisions").Cast<JsonData>().Where(x => (string)x["project_id"] == id && (int)x["number"] > 0 && (int)x["number"] - 1 >= from && (int)x["number"] - 1 <= to))
					foreach (JsonData row in r["rows"][table])
					{
						row["revision_uuid"] = (string)r["uuid"];
						list.Add(row);
					}
			var data = new JsonData();
			data["pages"] = 1;
			data["data"] = list;
			return data;
		}

		[Api("project/getContents")]
		static JsonData GetContents(Call call) { return getRows(call, "content"); }

		[Api("project/getDocuments")]
		static JsonData GetDocuments(Call call) { return getRows(call, "document"); }

		[Api("project/getDocumentContents")]
		static JsonData GetDocumentContents(Call call) { return getRows(call, "documentcontent"); }

		[Api("project/getDocumentParts")]
		static JsonData GetDocumentParts(Call call) { return getRows(call, "documentpart"); }

		[Api("project/getDocumentPartContents")]
		static JsonData GetDocumentPartContents(Call call) { return getRows(call, "documentpartcontent"); }
	}
}
