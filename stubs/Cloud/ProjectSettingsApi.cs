// Part of the cloud stand-in (see CloudServer.cs): a project's settings calls (project/edit, updateThumbnail), its
// team and sharing (project/team, license/team, project/teamInvite(2), project/share, project/teamEditAccess(2),
// project/teamPendingRemove) and a licence's team (license/getTeam), answered from the data folder:
// projects.json (a project: "id" or "bucket" is its pid; edited fields are set on it), teams.json (a project's team:
// {"pid", "members": [{"member_id", "user_id", "email", "fullname", "access_level", "invited"}]}, made with its owner:
// the account the project's "owner" (an e-mail) names, else the account that first asks for it), licenses.json (a licence's "members": e-mails; "roles": e-mail -> role).
using System;
using System.Linq;
using LitJson;

namespace Cloud
{
	static class ProjectSettingsApi
	{
		const int Owner = 4;          // ProjectAccess.OWNER
		const int Viewer = 0;         // ProjectAccess.VIEW_ONLY
		const int NoAccess = -1;      // ProjectAccess.NONE
		const int CollaboratorRole = 2;

		static string pid(Call call)
		{
			return call["pid"] ?? call.Require("project_id");
		}

		static bool isProject(JsonData record, string id)
		{
			foreach (var key in new[] { "id", "bucket" })
				if (record.Keys.Contains(key) && record[key] != null && record[key].ToString() == id)
					return true;
			return false;
		}

		/// <summary>The project the call names (refused when the cloud holds none of that id).</summary>
		static JsonData requireProject(Call call, string id)
		{
			var project = call.Store.ReadRecords("projects").Cast<JsonData>().FirstOrDefault(p => isProject(p, id));
			if (project == null)
				throw new ApiException(amazon.lib.Result.ERROR_SERVER_OBJECT_NOT_FOUND, "no project " + id);
			return project;
		}

		static JsonData member(Account account, int access, bool invited)
		{
			var m = new JsonData();
			m["member_id"] = account.Id;
			m["user_id"] = account.Id;
			m["email"] = account.Email;
			m["fullname"] = account.FullName;
			m["access_level"] = access;
			m["invited"] = invited;
			return m;
		}

		/// <summary>Changes a project's team under the store's lock: change(members) answers the call's data.</summary>
		static JsonData changeTeam(Call call, string id, Func<JsonData, JsonData> change)
		{
			var user = call.User;
			JsonData ownerEmail;
			if (requireProject(call, id).TryGetValue("owner", out ownerEmail) && call.Store.AccountByEmail((string)ownerEmail) != null)
				user = call.Store.AccountByEmail((string)ownerEmail);
			return call.Store.UpdateRecords("teams", teams =>
			{
				var team = teams.Cast<JsonData>().FirstOrDefault(t => (string)t["pid"] == id);
				if (team == null)
				{
					team = new JsonData();
					team["pid"] = id;
					team["members"] = new JsonData();
					team["members"].SetJsonType(JsonType.Array);
					team["members"].Add(member(user, Owner, false));
					teams.Add(team);
				}
				return change(team["members"]);
			});
		}

		static JsonData find(JsonData members, string memberId)
		{
			return members.Cast<JsonData>().FirstOrDefault(m => m["member_id"].ToString() == memberId || m["user_id"].ToString() == memberId);
		}

		static void checkManager(Call call, JsonData members)
		{
			var me = members.Cast<JsonData>().FirstOrDefault(m => string.Equals((string)m["email"], call.User.Email, StringComparison.OrdinalIgnoreCase));
			if (me == null || (int)me["access_level"] < 3)
				throw new ApiException(amazon.lib.Result.AccessDenied, "only the owner and admins manage the team");
		}

		static JsonData entities(JsonData list)
		{
			var data = new JsonData();
			data["entities"] = list;
			return data;
		}

		/// <summary>The project's team (members with their access; invited ones not yet joined).</summary>
		[Api("project/team")]
		[Api("license/team")]
		static JsonData Team(Call call)
		{
			return changeTeam(call, pid(call), members => entities(members));
		}

		/// <summary>Sets a field of the project ("title", "team_member_id": the owner's member, ...).</summary>
		[Api("project/edit")]
		static JsonData Edit(Call call)
		{
			string id = pid(call);
			var user = call.User;
			var field = call.Fields.FirstOrDefault(f => f.Key != "ticket" && f.Key != "project_id" && f.Key != "pid");
			if (field.Key == null)
				throw new ApiException(amazon.lib.Result.InvalidParameters, "no field to edit");
			if (field.Key == "team_member_id")
				changeTeam(call, id, members =>
				{
					checkManager(call, members);
					var next = find(members, field.Value);
					if (next == null)
						throw new ApiException(amazon.lib.Result.UserUnknown, "no member " + field.Value);
					foreach (JsonData m in members)
						if ((int)m["access_level"] == Owner)
							m["access_level"] = 3;
					next["access_level"] = Owner;
					return null;
				});
			call.Store.UpdateRecords("projects", projects =>
			{
				var project = projects.Cast<JsonData>().FirstOrDefault(p => isProject(p, id));
				if (project == null)
					throw new ApiException(amazon.lib.Result.ERROR_SERVER_OBJECT_NOT_FOUND, "no project " + id);
				project[field.Key] = field.Value;
				return 0;
			});
			CloudServer.Log("project " + id + ": " + field.Key + " = " + field.Value + " (by " + user.Email + ")");
			return null;
		}

		/// <summary>The project's picture (the form's file "pic"), kept under files/thumbnails.</summary>
		[Api("updateThumbnail")]
		static JsonData UpdateThumbnail(Call call)
		{
			string id = pid(call);
			var user = call.User;
			requireProject(call, id);
			var pic = call.Files.FirstOrDefault(f => f.Name == "pic");
			if (pic == null)
				throw new ApiException(amazon.lib.Result.InvalidParameters, "no picture");
			string name = "files/thumbnails/" + id + (pic.ContentType == "image/png" ? ".png" : ".jpg");
			System.IO.Directory.CreateDirectory(System.IO.Path.Combine(call.Store.Folder, "files", "thumbnails"));
			System.IO.File.WriteAllBytes(System.IO.Path.Combine(call.Store.Folder, name), pic.Content);
			call.Store.UpdateRecords("projects", projects =>
			{
				projects.Cast<JsonData>().First(p => isProject(p, id))["thumbnail"] = call.Server.Url + "/" + name;
				return 0;
			});
			return null;
		}

		/// <summary>Invites e-mails (a JSON list; v3: one "email") with an access: accounts join, others wait invited.</summary>
		[Api("project/teamInvite2")]
		[Api("project/teamInvite")]
		static JsonData Invite(Call call)
		{
			string id = call.Require("pid");
			var emails = call["invitations"] != null
				? JsonMapper.ToObject(call["invitations"]).Cast<JsonData>().Select(e => ((string)e).Trim()).ToArray()
				: new[] { call.Require("email").Trim() };
			int access = int.Parse(call["access"] ?? call.Require("accessLevel"));
			if (emails.Length == 0 || emails.Any(e => e.IndexOf('@') <= 0 || e.IndexOf('@') == e.Length - 1))
				throw new ApiException(amazon.lib.Result.ERR_INVALID_SHARE_EMAIL, "not an e-mail: " + string.Join(", ", emails));
			var data = new JsonData();
			foreach (var key in new[] { "invited", "added" })
			{
				data[key] = new JsonData();
				data[key].SetJsonType(JsonType.Array);
			}
			changeTeam(call, id, members =>
			{
				checkManager(call, members);
				foreach (var email in emails)
				{
					if (members.Cast<JsonData>().Any(m => string.Equals((string)m["email"], email, StringComparison.OrdinalIgnoreCase)))
						continue;
					var account = call.Store.AccountByEmail(email);
					var entry = account != null ? member(account, access, false)
						: member(new Account { Id = -(members.Count + 1), Email = email }, access, true);
					members.Add(entry);
					var user = new JsonData();
					user["email"] = email;
					user["fullname"] = (string)entry["fullname"];
					var item = new JsonData();
					item["user"] = user;
					data[account != null ? "added" : "invited"].Add(item);
				}
				var slots = new JsonData();
				slots["busy"] = members.Count;
				slots["total"] = Math.Max(members.Count, 10);
				data["slots"] = slots;
				return null;
			});
			CloudServer.Log("project " + id + ": invited " + string.Join(", ", emails) + " with access " + access);
			return data;
		}

		/// <summary>Gives a member without access (of the licence) the view access.</summary>
		[Api("project/share")]
		static JsonData Share(Call call)
		{
			string memberId = call.Require("member_id");
			return changeTeam(call, call.Require("pid"), members =>
			{
				checkManager(call, members);
				var m = find(members, memberId);
				if (m == null)
					throw new ApiException(amazon.lib.Result.UserUnknown, "no member " + memberId);
				m["access_level"] = Viewer;
				return null;
			});
		}

		/// <summary>A member's new access (NONE: out of the team); the owner's access does not change here.</summary>
		[Api("project/teamEditAccess2")]
		[Api("project/teamEditAccess")]
		static JsonData EditAccess(Call call)
		{
			var rights = call["rights"] != null ? JsonMapper.ToObject(call["rights"]).Cast<JsonData>()
				.Select(r => new { id = r["id"].ToString(), access = (int)r["accesslevel"] }).ToArray()
				: new[] { new { id = call.Require("member_id"), access = int.Parse(call.Require("access")) } };
			return changeTeam(call, pid(call), members =>
			{
				checkManager(call, members);
				foreach (var right in rights)
				{
					var m = find(members, right.id);
					if (m == null)
						throw new ApiException(amazon.lib.Result.UserUnknown, "no member " + right.id);
					if ((int)m["access_level"] == Owner)
						throw new ApiException(amazon.lib.Result.AccessDenied, "the owner's access is the owner's");
					if (right.access == NoAccess)
						remove(members, m);
					else
						m["access_level"] = right.access;
					CloudServer.Log("project team: " + (string)m["email"] + " access " + right.access);
				}
				return null;
			});
		}

		/// <summary>Takes back an invitation not yet taken.</summary>
		[Api("project/teamPendingRemove")]
		static JsonData PendingRemove(Call call)
		{
			string userId = call.Require("user_id");
			return changeTeam(call, pid(call), members =>
			{
				checkManager(call, members);
				var m = find(members, userId);
				if (m == null || !(bool)m["invited"])
					throw new ApiException(amazon.lib.Result.UserUnknown, "no invitation " + userId);
				remove(members, m);
				return null;
			});
		}

		static void remove(JsonData members, JsonData m)
		{
			var kept = members.Cast<JsonData>().Where(x => x != m).ToList();
			members.Clear();
			foreach (var x in kept)
				members.Add(x);
		}

		/// <summary>The members of a licence (the accounts its "members" name), each with its role in it.</summary>
		[Api("license/getTeam")]
		static JsonData LicenseTeam(Call call)
		{
			var user = call.User;
			string lid = call.Require("lid");
			var license = call.Store.ReadRecords("licenses").Cast<JsonData>().FirstOrDefault(l => l["id"].ToString() == lid);
			if (license == null)
				throw new ApiException(amazon.lib.Result.ERROR_SERVER_OBJECT_NOT_FOUND, "no licence " + lid);
			var list = new JsonData();
			list.SetJsonType(JsonType.Array);
			JsonData roles;
			license.TryGetValue("roles", out roles);
			foreach (JsonData email in license["members"])
			{
				var account = call.Store.AccountByEmail((string)email);
				if (account == null)
					continue;
				var m = member(account, NoAccess, false);
				m["role"] = roles != null && roles.Keys.Contains((string)email) ? (int)roles[(string)email] : CollaboratorRole;
				list.Add(m);
			}
			return entities(list);
		}
	}
}
