// Part of the cloud stand-in (see CloudServer.cs): the projects an account sees in its gallery and what it does to
// them there (list, archive, remove, unsubscribe), kept in projects.json, one record a project:
// {"id", "title", "owner": account id, "members": [account ids], "archived", "frozen", "created", "updated" (UTC),
//  "revisions": [{"number", "size", "description", "comment", "author": account id, "created"}]}. A revision's "number"
// here counts from 1, as a user names it; the web API's count from 0, as the library numbers its commits (the first
// is 0) and the viewer reads them (it shows number + 1): the answers send number - 1 (and the record's number as the id).
using System;
using System.Linq;
using LitJson;

namespace Cloud
{
	static class ProjectListApi
	{
		static bool has(JsonData record, string key)
		{
			return record.IsObject && record.ContainsKey(key);
		}

		static bool flag(JsonData record, string key)
		{
			return has(record, key) && record[key].IsBoolean && (bool)record[key];
		}

		static int owner(JsonData record)
		{
			return has(record, "owner") ? (int)record["owner"] : 0;
		}

		/// <summary>Whether the account sees the project: its owner or a member.</summary>
		static bool sees(JsonData record, Account account)
		{
			if (owner(record) == account.Id)
				return true;
			if (!has(record, "members") || !record["members"].IsArray)
				return false;
			foreach (JsonData m in record["members"])
				if ((int)m == account.Id)
					return true;
			return false;
		}

		static JsonData find(JsonData records, string id)
		{
			foreach (JsonData r in records)
				if ((string)r["id"] == id)
					return r;
			return null;
		}

		/// <summary>The project the account sees, or the cloud's "not found".</summary>
		static JsonData visible(JsonData records, string id, Account account)
		{
			var r = find(records, id);
			if (r == null || !sees(r, account))
				throw new ApiException(amazon.lib.Result.KEY_NOT_FOUND, "no project " + id);
			return r;
		}

		/// <summary>A revision's author as the revision answers give it.</summary>
		static JsonData author(Call call, JsonData record, JsonData rev)
		{
			var author = call.Store.AccountById(has(rev, "author") ? (int)rev["author"] : owner(record));
			var a = new JsonData();
			a["id"] = author != null ? author.Id : 0;
			a["email"] = author != null ? author.Email : string.Empty;
			a["firstname"] = author != null ? author.FirstName : string.Empty;
			a["lastname"] = author != null ? author.LastName : string.Empty;
			a["fullname"] = author != null ? author.FullName : string.Empty;
			return a;
		}

		static JsonData latestRevision(JsonData record)
		{
			JsonData latest = null;
			if (has(record, "revisions") && record["revisions"].IsArray)
				foreach (JsonData rev in record["revisions"])
					if (latest == null || (int)rev["number"] > (int)latest["number"])
						latest = rev;
			return latest;
		}

		/// <summary>A project as the list gives it (what ListProjects reads).</summary>
		static JsonData describe(Call call, JsonData record, Account account)
		{
			var data = new JsonData();
			data["id"] = (string)record["id"];
			data["title"] = (string)record["title"];
			data["archived"] = flag(record, "archived");
			data["frozen"] = flag(record, "frozen");
			data["accessLevel"] = owner(record) == account.Id ? (int)amazon.lib.ProjectAccess.ADMIN : (int)amazon.lib.ProjectAccess.COLLABORATE;
			var ownerAccount = call.Store.AccountById(owner(record));
			var ownerData = new JsonData();
			ownerData["id"] = owner(record);
			ownerData["fullname"] = ownerAccount != null ? ownerAccount.FullName : string.Empty;
			data["owner"] = ownerData;
			data["created"] = has(record, "created") ? (string)record["created"] : string.Empty;
			data["updated"] = has(record, "updated") ? (string)record["updated"] : data["created"];
			var rev = latestRevision(record);
			if (rev != null)
			{
				var revision = new JsonData();
				revision["number"] = (int)rev["number"] - 1;
				revision["size"] = has(rev, "size") ? (long)(int)rev["size"] : 0L;
				revision["description"] = has(rev, "description") ? (string)rev["description"] : string.Empty;
				data["revision"] = revision;
			}
			return data;
		}

		/// <summary>The account's projects, a page of them (page from 0; limit 0: all): {"count", "data": [...]}.</summary>
		[Api("project/getList")]
		static JsonData GetList(Call call)
		{
			var account = call.User;
			int page, limit;
			int.TryParse(call["page"], out page);
			int.TryParse(call["limit"], out limit);
			var records = call.Store.ReadRecords("projects");
			var seen = records.Cast<JsonData>().Where(r => sees(r, account)).ToList();
			var list = new JsonData();
			list.SetJsonType(JsonType.Array);
			foreach (var r in limit > 0 ? seen.Skip(page * limit).Take(limit) : seen)
				list.Add(describe(call, r, account));
			var data = new JsonData();
			data["count"] = seen.Count;
			data["data"] = list;
			return data;
		}

		/// <summary>One project, as the list gives it, its latest revision with its author (what GetHeader reads).</summary>
		[Api("project/get")]
		static JsonData Get(Call call)
		{
			var account = call.User;
			string id = call.Require("project_id");
			var r = visible(call.Store.ReadRecords("projects"), id, account);
			var data = describe(call, r, account);
			var rev = latestRevision(r);
			if (rev != null)
			{
				data["revision"]["author"] = author(call, r, rev);
				data["revision"]["project_version"] = "v4.00";
			}
			// the owner's membership in the licence the project is under (licenses.json: the project's own, made under it
			// by project/create; else the first that names the owner)
			var license = has(r, "license") ? call.Store.License(r["license"].ToString())
				: call.Store.LicenseOf(call.Store.AccountById(owner(r)));
			if (license != null)
			{
				data["member"] = new JsonData();
				data["member"]["license"] = new JsonData();
				data["member"]["license"]["id"] = (int)license["id"];
			}
			return data;
		}

		/// <summary>A project's revisions, newest first, all on one page: {"pages": 1, "data": [...]} (ProjectRevJson).</summary>
		[Api("project/getRevisions")]
		static JsonData GetRevisions(Call call)
		{
			var account = call.User;
			string id = call.Require("project_id");
			var r = visible(call.Store.ReadRecords("projects"), id, account);
			int page;
			int.TryParse(call["page"], out page);
			var list = new JsonData();
			list.SetJsonType(JsonType.Array);
			if (page == 0 && has(r, "revisions") && r["revisions"].IsArray)
				foreach (var rev in r["revisions"].Cast<JsonData>().OrderByDescending(x => (int)x["number"]))
				{
					var item = new JsonData();
					item["id"] = (int)rev["number"];
					item["number"] = (int)rev["number"] - 1;
					item["author"] = author(call, r, rev);
					DateTime created;
					item["created"] = has(rev, "created") && DateTime.TryParse((string)rev["created"], out created) ? created.ToString("yyyy-MM-dd HH:mm:ss") : string.Empty;
					item["notes"] = has(rev, "comment") ? (string)rev["comment"] : string.Empty;
					item["description"] = has(rev, "description") ? (string)rev["description"] : string.Empty;
					item["project_version"] = "v4.00";
					item["size"] = has(rev, "size") ? (int)rev["size"] : 0;
					item["uuid"] = has(rev, "uuid") ? (string)rev["uuid"] : string.Empty;	// a committed revision's (ProjectCommitApi.cs), by which a sync links its rows
					list.Add(item);
				}
			var data = new JsonData();
			data["pages"] = 1;
			data["data"] = list;
			return data;
		}

		/// <summary>Changes (apply: the records, the project) a project the account sees in projects.json where the account
		/// is its owner (byOwner) or is not (!byOwner), else the cloud's "access denied" (denied); the project's id.</summary>
		static string change(Call call, bool byOwner, string denied, Action<JsonData, JsonData> apply)
		{
			var account = call.User;
			string id = call.Require("project_id");
			call.Store.UpdateRecords("projects", records =>
			{
				var r = visible(records, id, account);
				if ((owner(r) == account.Id) != byOwner)
					throw new ApiException(amazon.lib.Result.AccessDenied, denied);
				apply(records, r);
				return r;
			});
			return id;
		}

		/// <summary>The owner archives a project (it stays listed, archived).</summary>
		[Api("project/archive")]
		static JsonData Archive(Call call)
		{
			CloudServer.Log("project archived: " + change(call, true, "only the owner archives a project", (records, r) => r["archived"] = true));
			return null;
		}

		/// <summary>The owner removes a project for good.</summary>
		[Api("project/remove")]
		static JsonData Remove(Call call)
		{
			CloudServer.Log("project removed: " + change(call, true, "only the owner removes a project", (records, r) =>
			{
				var kept = new JsonData();
				kept.SetJsonType(JsonType.Array);
				foreach (JsonData other in records)
					if (other != r)
						kept.Add(other);
				records.Clear();
				foreach (JsonData other in kept)
					records.Add(other);
			}));
			return null;
		}

		/// <summary>A member leaves a project (the owner cannot).</summary>
		[Api("project/unsubscribe")]
		static JsonData Unsubscribe(Call call)
		{
			var account = call.User;
			CloudServer.Log("project left: " + change(call, false, "the owner cannot leave the project", (records, r) =>
			{
				var members = new JsonData();
				members.SetJsonType(JsonType.Array);
				foreach (JsonData m in r["members"])
					if ((int)m != account.Id)
						members.Add((int)m);
				r["members"] = members;
			}) + " by " + account.Email);
			return null;
		}
	}
}
