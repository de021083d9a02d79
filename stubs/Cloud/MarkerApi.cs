// Part of the cloud stand-in (see CloudServer.cs): a project's issues (marker/*: each issue's fields as the viewer sends
// them, its version, preview picture under files/markers/, deleted flag, changed time; its comments with their files;
// who read what), the project's issue tags and permissions, and its report members and sent reports
// (project/reportMembers*, reportSend, reportHistorySend), kept in markers.json, marker_comments.json,
// marker_reads.json, marker_tags.json, marker_permissions.json, report_members.json and reports.json in the data folder.
using System;
using System.Globalization;
using System.Linq;
using LitJson;

namespace Cloud
{
	static class MarkerApi
	{
		const string timeFormat = "yyyy-MM-dd HH:mm:ss";
		/// <summary>Issues (and comments) a page of marker/list (marker/commentList) holds.</summary>
		const int pageSize = 50;

		static JsonData array()
		{
			var data = new JsonData();
			data.SetJsonType(JsonType.Array);
			return data;
		}

		static string now()
		{
			return DateTime.UtcNow.ToString(timeFormat, CultureInfo.InvariantCulture);
		}

		static string project(Call call)
		{
			return call.Require(amazon.lib.Web.PROJECT_ID_TAG);
		}

		static JsonData find(JsonData records, string project, string uuid)
		{
			foreach (JsonData r in records)
				if ((string)r["project_id"] == project && (string)r["uuid"] == uuid)
					return r;
			return null;
		}

		/// <summary>The issue as the client reads it (SMarker.FromJson): its fields, without the stand-in's own keys.</summary>
		static JsonData answer(Call call, JsonData record)
		{
			var o = new JsonData();
			o.SetJsonType(JsonType.Object);
			foreach (var p in record.Properties())
				if (p.Key != "project_id" && p.Key != "preview_file")
					o[p.Key] = p.Value;
			JsonData file;
			if (record.TryGetValue("preview_file", out file) && file != null)
				o["preview"] = call.Server.Url + "/" + (string)file;
			return o;
		}

		static JsonData fields(Call call)
		{
			var f = JsonMapper.ToObject(call.Require("fields"));
			if (f == null || !f.IsObject)
				throw new ApiException(amazon.lib.Result.InvalidParameters, "fields is not an object");
			return f;
		}

		/// <summary>Keeps a new issue (its fields, and the picture sent as "preview"); answers it with its number.</summary>
		[Api("marker/add")]
		static JsonData Add(Call call)
		{
			var account = call.User;
			string pid = project(call);
			string uuid = call.Require("uuid");
			var f = fields(call);
			var preview = call.Files.FirstOrDefault(x => x.Name == "preview");
			var record = call.Store.UpdateRecords("markers", records =>
			{
				if (find(records, pid, uuid) != null)
					throw new ApiException(amazon.lib.Result.AlreadyExists, "the issue is there already: " + uuid);
				int next = 1;
				foreach (JsonData r in records)
					if ((string)r["project_id"] == pid) next = Math.Max(next, (int)r["id"] + 1);
				var r2 = new JsonData();
				foreach (var p in f.Properties())
					r2[p.Key] = p.Value;
				r2["project_id"] = pid;
				r2["uuid"] = uuid;
				r2["id"] = next;
				if (string.IsNullOrEmpty((string)(r2.ContainsKey("reporter") ? r2["reporter"] : null)))
					r2["reporter"] = account.Email;
				r2["created"] = now();
				r2["updated"] = now();
				r2["deleted"] = false;
				if (preview != null && preview.Content != null && preview.Content.Length > 0)
					r2["preview_file"] = call.Store.SaveFile("markers/" + pid + "/" + uuid + ".png", preview.Content);
				records.Add(r2);
				return r2;
			});
			CloudServer.Log("issue " + (int)record["id"] + " added to " + pid + " by " + account.Email);
			return answer(call, record);
		}

		/// <summary>Changes an issue's fields (the version goes up); answers it as it now is.</summary>
		[Api("marker/sync")]
		static JsonData Sync(Call call)
		{
			var account = call.User;
			string pid = project(call);
			string uuid = call.Require(amazon.lib.Web.MARKER_ID_TAG);
			var f = fields(call);
			var record = call.Store.UpdateRecords("markers", records =>
			{
				var r = find(records, pid, uuid);
				if (r == null || (bool)r["deleted"])
					throw new ApiException(amazon.lib.Result.NotFound, "no such issue: " + uuid);
				foreach (var p in f.Properties())
					if (p.Key != "id" && p.Key != "created" && p.Key != "uuid")
						r[p.Key] = p.Value;
				r["updated"] = now();
				return r;
			});
			CloudServer.Log("issue " + (int)record["id"] + " of " + pid + " changed by " + account.Email);
			return answer(call, record);
		}

		[Api("marker/get")]
		static JsonData Get(Call call)
		{
			var account = call.User;
			var r = find(call.Store.ReadRecords("markers"), project(call), call.Require(amazon.lib.Web.MARKER_ID_TAG));
			if (r == null)
				throw new ApiException(amazon.lib.Result.NotFound, "no such issue");
			return answer(call, r);
		}

		/// <summary>Marks an issue deleted (marker/list then hands it on as deleted).</summary>
		[Api("marker/delete")]
		static JsonData Delete(Call call)
		{
			var account = call.User;
			string pid = project(call);
			string uuid = call.Require(amazon.lib.Web.MARKER_ID_TAG);
			call.Store.UpdateRecords("markers", records =>
			{
				var r = find(records, pid, uuid);
				if (r == null)
					throw new ApiException(amazon.lib.Result.NotFound, "no such issue: " + uuid);
				r["deleted"] = true;
				r["updated"] = now();
				return 0;
			});
			CloudServer.Log("issue " + uuid + " of " + pid + " deleted by " + account.Email);
			return null;
		}

		/// <summary>The project's issues changed after "synchronized", a page at a time: { pages, synchronized, data }.</summary>
		[Api("marker/list")]
		static JsonData List(Call call)
		{
			var account = call.User;
			string pid = project(call);
			string since = call["synchronized"] ?? "2000-01-01 00:00:00";
			int page;
			int.TryParse(call["page"] ?? "0", out page);
			var changed = call.Store.ReadRecords("markers").Cast<JsonData>()
				.Where(r => (string)r["project_id"] == pid && string.CompareOrdinal((string)r["updated"], since) > 0)
				.OrderBy(r => (int)r["id"]).ToList();
			var data = array();
			foreach (var r in changed.Skip(page * pageSize).Take(pageSize))
				data.Add(answer(call, r));
			var o = new JsonData();
			o["pages"] = (changed.Count + pageSize - 1) / pageSize;
			o["synchronized"] = now();
			o["data"] = data;
			return o;
		}

		/// <summary>Keeps comments of an issue (the files sent as file_{uuid}); answers one { result, data } a comment.</summary>
		[Api("marker/commentAdd")]
		static JsonData CommentAdd(Call call)
		{
			var account = call.User;
			string pid = project(call);
			string uuid = call.Require("issue_uuid");
			var issue = find(call.Store.ReadRecords("markers"), pid, uuid);
			if (issue == null)
				throw new ApiException(amazon.lib.Result.NotFound, "no such issue: " + uuid);
			var comments = JsonMapper.ToObject(call.Require("comments"));
			if (comments == null || !comments.IsArray)
				throw new ApiException(amazon.lib.Result.InvalidParameters, "comments is not a list");
			var answers = array();
			call.Store.UpdateRecords("marker_comments", records =>
			{
				// numbered after the issue's comments: those kept here and those its fields carry (the markups comment it was made with)
				var held = records.Cast<JsonData>().Where(r => (string)r["project_id"] == pid && (string)r["issue_uuid"] == uuid).Select(r => (string)r["uuid"]);
				JsonData own;
				if (issue.TryGetValue("comments", out own) && own != null && own.IsArray)
					held = held.Union(own.Cast<JsonData>().Select(c => (string)c["uuid"]));
				int order = held.Distinct().Count();
				foreach (JsonData c in comments)
				{
					var r = new JsonData();
					foreach (var p in c.Properties())
						r[p.Key] = p.Value;
					r["project_id"] = pid;
					r["issue_uuid"] = uuid;
					r["order"] = order++;
					r["author"] = account.Email;
					r["created"] = now();
					var file = call.Files.FirstOrDefault(x => x.Name == "file_" + (string)c["uuid"]);
					if (file != null && file.Content != null)
					{
						r["file"] = call.Store.SaveFile("markers/" + pid + "/" + uuid + "/" + (string)c["uuid"] + "_" + System.IO.Path.GetFileName(file.FileName ?? "file"), file.Content);
						r["size"] = file.Content.Length;
					}
					records.Add(r);
					var a = new JsonData();
					a["result"] = (int)amazon.lib.Result.OK;
					a["data"] = comment(call, r);
					answers.Add(a);
				}
				return 0;
			});
			CloudServer.Log(comments.Count + " comment(s) on issue " + uuid + " of " + pid + " from " + account.Email);
			return answers;
		}

		static JsonData comment(Call call, JsonData r)
		{
			var o = new JsonData();
			foreach (var p in r.Properties())
				if (p.Key != "project_id" && p.Key != "file")
					o[p.Key] = p.Value;
			JsonData file;
			if (r.TryGetValue("file", out file) && file != null)
				o["url"] = call.Server.Url + "/" + (string)file;
			return o;
		}

		/// <summary>An issue's comments from "offset" (their order) on, a page at a time: { pages, data }.</summary>
		[Api("marker/commentList")]
		static JsonData CommentList(Call call)
		{
			var account = call.User;
			string pid = project(call);
			string uuid = call.Require(amazon.lib.Web.MARKER_ID_TAG);
			int offset, page;
			int.TryParse(call["offset"] ?? "0", out offset);
			int.TryParse(call["page"] ?? "0", out page);
			var list = call.Store.ReadRecords("marker_comments").Cast<JsonData>()
				.Where(r => (string)r["project_id"] == pid && (string)r["issue_uuid"] == uuid && (int)r["order"] >= offset)
				.OrderBy(r => (int)r["order"]).ToList();
			var data = array();
			foreach (var r in list.Skip(page * pageSize).Take(pageSize))
				data.Add(comment(call, r));
			var o = new JsonData();
			o["pages"] = (list.Count + pageSize - 1) / pageSize;
			o["data"] = data;
			return o;
		}

		/// <summary>Notes that the user read the issue (marker/read) or its first "count" comments (marker/readComments).</summary>
		[Api("marker/read")]
		[Api("marker/readComments")]
		static JsonData Read(Call call)
		{
			var account = call.User;
			string pid = project(call);
			string uuid = call.Require(amazon.lib.Web.MARKER_ID_TAG);
			bool comments = call["count"] != null;
			call.Store.UpdateRecords("marker_reads", records =>
			{
				JsonData r = records.Cast<JsonData>().FirstOrDefault(x => (string)x["project_id"] == pid && (string)x["uuid"] == uuid && (string)x["email"] == account.Email);
				if (r == null)
				{
					r = new JsonData();
					r["project_id"] = pid;
					r["uuid"] = uuid;
					r["email"] = account.Email;
					r["comments_read"] = 0;
					records.Add(r);
				}
				r["read"] = now();
				if (comments)
					r["comments_read"] = int.Parse(call["count"]);
				return 0;
			});
			return null;
		}

		/// <summary>Adds tags to the project's issue tags.</summary>
		[Api("project/addMarkerTags")]
		static JsonData AddMarkerTags(Call call)
		{
			var account = call.User;
			string pid = project(call);
			var tags = JsonMapper.ToObject(call.Require("tags"));
			if (tags == null || !tags.IsArray)
				throw new ApiException(amazon.lib.Result.InvalidParameters, "tags is not a list");
			var list = call.Store.UpdateRecords("marker_tags", records =>
			{
				var r = records.Cast<JsonData>().FirstOrDefault(x => (string)x["project_id"] == pid);
				if (r == null)
				{
					r = new JsonData();
					r["project_id"] = pid;
					r["tags"] = array();
					records.Add(r);
				}
				foreach (JsonData t in tags)
					if (!r["tags"].Cast<JsonData>().Any(x => (string)x == (string)t))
						r["tags"].Add((string)t);
				return r["tags"];
			});
			var o = new JsonData();
			o["tags"] = list;
			return o;
		}

		/// <summary>Who may do each issue operation (by Marker.OP): the project's own list, else author and assignee.</summary>
		[Api("project/permissions")]
		static JsonData Permissions(Call call)
		{
			var account = call.User;
			string pid = project(call);
			var r = call.Store.ReadRecords("marker_permissions").Cast<JsonData>().FirstOrDefault(x => (string)x["project_id"] == pid);
			var o = new JsonData();
			if (r != null)
				o["permissions"] = r["permissions"];
			else
			{
				var list = array();
				for (int i = 0; i < 14; i++)
				{
					var p = new JsonData();
					p["author"] = true;
					p["assigned"] = true;
					p["user"] = i == 0 || i == 12; // any member creates issues and comments
					list.Add(p);
				}
				o["permissions"] = list;
			}
			return o;
		}

		//----- reports ---------------------------------------
		[Api("project/reportMembersGet")]
		static JsonData ReportMembersGet(Call call)
		{
			var account = call.User;
			string pid = project(call);
			var list = array();
			foreach (JsonData r in call.Store.ReadRecords("report_members"))
				if ((string)r["project_id"] == pid)
				{
					var m = new JsonData();
					m["email"] = (string)r["email"];
					m["period"] = (int)r["period"];
					m["active"] = (bool)r["active"];
					list.Add(m);
				}
			return list;
		}

		/// <summary>Adds or changes report members: "changes" [{ email, period, active }].</summary>
		[Api("project/reportMembersEdit")]
		static JsonData ReportMembersEdit(Call call)
		{
			var account = call.User;
			string pid = project(call);
			var changes = JsonMapper.ToObject(call.Require("changes"));
			if (changes == null || !changes.IsArray)
				throw new ApiException(amazon.lib.Result.InvalidParameters, "changes is not a list");
			call.Store.UpdateRecords("report_members", records =>
			{
				foreach (JsonData c in changes)
				{
					string email = (string)c["email"];
					if (string.IsNullOrEmpty(email) || !email.Contains("@"))
						throw new ApiException(amazon.lib.Result.InvalidParameters, "not an e-mail: " + email);
					var r = records.Cast<JsonData>().FirstOrDefault(x => (string)x["project_id"] == pid && (string)x["email"] == email);
					if (r == null)
					{
						r = new JsonData();
						r["project_id"] = pid;
						r["email"] = email;
						records.Add(r);
					}
					r["period"] = (int)c["period"];
					r["active"] = (bool)c["active"];
				}
				return 0;
			});
			return null;
		}

		/// <summary>Removes report members: "members" [email, ...].</summary>
		[Api("project/reportMembersDelete")]
		static JsonData ReportMembersDelete(Call call)
		{
			var account = call.User;
			string pid = project(call);
			var members = JsonMapper.ToObject(call.Require("members"));
			if (members == null || !members.IsArray)
				throw new ApiException(amazon.lib.Result.InvalidParameters, "members is not a list");
			var emails = members.Cast<JsonData>().Select(x => (string)x).ToList();
			call.Store.UpdateRecords("report_members", records =>
			{
				for (int i = records.Count - 1; i >= 0; i--)
					if ((string)records[i]["project_id"] == pid && emails.Contains((string)records[i]["email"]))
						records.Remove(records[i]);
				return 0;
			});
			return null;
		}

		/// <summary>Sends the project's issue report (reportSend) or its history between from and till (reportHistorySend)
		/// to the active report members: kept in reports.json (no mail here).</summary>
		[Api("project/reportSend")]
		[Api("project/reportHistorySend")]
		static JsonData ReportSend(Call call)
		{
			var account = call.User;
			string pid = project(call);
			var to = call.Store.ReadRecords("report_members").Cast<JsonData>()
				.Where(r => (string)r["project_id"] == pid && (bool)r["active"]).Select(r => (string)r["email"]).ToList();
			var issues = call.Store.ReadRecords("markers").Cast<JsonData>().Count(r => (string)r["project_id"] == pid && !(bool)r["deleted"]);
			call.Store.UpdateRecords("reports", records =>
			{
				var r = new JsonData();
				r["project_id"] = pid;
				r["kind"] = call["item"];
				r["by"] = account.Email;
				var a = array();
				foreach (var e in to) a.Add(e);
				r["to"] = a;
				r["issues"] = issues;
				r["from"] = call["from"];
				r["till"] = call["till"];
				r["sorting"] = call["sorting"];
				r["sent"] = now();
				records.Add(r);
				return 0;
			});
			CloudServer.Log(call["item"] + " of " + pid + " (" + issues + " issues) to " + string.Join(", ", to));
			return null;
		}
	}
}
