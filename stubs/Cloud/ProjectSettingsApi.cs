// Part of the cloud stand-in (see CloudServer.cs): a project's settings calls (project/edit, updateThumbnail), its
// team and sharing (project/team, license/team, project/teamInvite(2), project/share, project/teamEditAccess(2),
// project/teamPendingRemove) and a licence's team (license/getTeam), answered from the data folder. A project's team
// lives in its projects.json record (see ProjectListApi.cs): "owner" (an account id), "members" (account ids),
// "access" (account id -> access level; a member without one collaborates) and "invitations" ([{"email", "access"}]:
// e-mails with no account yet). licenses.json: a licence's "members" (e-mails) and "roles" (e-mail -> role).
using System;
using System.Collections.Generic;
using System.Linq;
using LitJson;

namespace Cloud
{
	static class ProjectSettingsApi
	{
		const int Owner = 4;          // ProjectAccess.OWNER
		const int Admin = 3;          // ProjectAccess.ADMIN
		const int Collaborator = 1;   // ProjectAccess.COLLABORATE
		const int Viewer = 0;         // ProjectAccess.VIEW_ONLY
		const int NoAccess = -1;      // ProjectAccess.NONE
		const int CollaboratorRole = 2;

		static string pid(Call call)
		{
			return call["pid"] ?? call.Require("project_id");
		}

		static JsonData array(JsonData record, string key)
		{
			if (!record.ContainsKey(key) || !record[key].IsArray)
			{
				record[key] = new JsonData();
				record[key].SetJsonType(JsonType.Array);
			}
			return record[key];
		}

		static JsonData map(JsonData record, string key)
		{
			if (!record.ContainsKey(key) || !record[key].IsObject)
			{
				record[key] = new JsonData();
				record[key].SetJsonType(JsonType.Object);
			}
			return record[key];
		}

		static List<int> members(JsonData record)
		{
			return array(record, "members").Cast<JsonData>().Select(m => (int)m).ToList();
		}

		static void setMembers(JsonData record, IEnumerable<int> ids)
		{
			var list = new JsonData();
			list.SetJsonType(JsonType.Array);
			foreach (var id in ids)
				list.Add(id);
			record["members"] = list;
		}

		static int owner(JsonData record)
		{
			return record.ContainsKey("owner") ? (int)record["owner"] : 0;
		}

		static int access(JsonData record, int id)
		{
			if (id == owner(record))
				return Owner;
			var levels = map(record, "access");
			return levels.ContainsKey(id.ToString()) ? (int)levels[id.ToString()] : Collaborator;
		}

		/// <summary>Reads and changes the project the call names under the store's lock (refused when the cloud holds none).</summary>
		static T change<T>(Call call, string id, Func<JsonData, T> action)
		{
			return call.Store.UpdateRecords("projects", projects =>
			{
				var project = projects.Cast<JsonData>().FirstOrDefault(p => p.ContainsKey("id") && p["id"].ToString() == id);
				if (project == null)
					throw new ApiException(amazon.lib.Result.ERROR_SERVER_OBJECT_NOT_FOUND, "no project " + id);
				return action(project);
			});
		}

		/// <summary>Only the owner and admins manage the team.</summary>
		static void checkManager(Call call, JsonData record)
		{
			var me = call.User.Id;
			if (!(me == owner(record) || members(record).Contains(me) && access(record, me) >= Admin))
				throw new ApiException(amazon.lib.Result.AccessDenied, "only the owner and admins manage the team");
		}

		static JsonData entry(int memberId, string email, string fullname, int level, bool invited)
		{
			var m = new JsonData();
			m["member_id"] = memberId;
			m["user_id"] = memberId;
			m["email"] = email;
			m["fullname"] = fullname ?? string.Empty;
			m["access_level"] = level;
			m["invited"] = invited;
			return m;
		}

		static JsonData team(Call call, JsonData record)
		{
			var list = new JsonData();
			list.SetJsonType(JsonType.Array);
			foreach (var id in new[] { owner(record) }.Concat(members(record)).Distinct())
			{
				var account = call.Store.AccountById(id);
				if (account != null)
					list.Add(entry(id, account.Email, account.FullName, access(record, id), false));
			}
			var invitations = array(record, "invitations");
			for (int i = 0; i < invitations.Count; i++)
				list.Add(entry(-(i + 1), (string)invitations[i]["email"], string.Empty, (int)invitations[i]["access"], true));
			var data = new JsonData();
			data["entities"] = list;
			return data;
		}

		/// <summary>The project's team: its owner, its members with their access, the e-mails invited.</summary>
		[Api("project/team")]
		[Api("license/team")]
		static JsonData Team(Call call)
		{
			var user = call.User;
			return change(call, pid(call), record => team(call, record));
		}

		/// <summary>Sets a field of the project ("title", "team_member_id": the member who becomes its owner, ...).</summary>
		[Api("project/edit")]
		static JsonData Edit(Call call)
		{
			string id = pid(call);
			var user = call.User;
			var field = call.Fields.FirstOrDefault(f => f.Key != "ticket" && f.Key != "project_id" && f.Key != "pid");
			if (field.Key == null)
				throw new ApiException(amazon.lib.Result.InvalidParameters, "no field to edit");
			change(call, id, record =>
			{
				if (field.Key == "team_member_id")
				{
					if (user.Id != owner(record))
						throw new ApiException(amazon.lib.Result.AccessDenied, "only the owner hands the project on");
					int next = int.Parse(field.Value);
					// a member of the project, or of a licence (the properties' owner list is its licence's team)
					if (!members(record).Contains(next) && call.Store.LicenseOf(call.Store.AccountById(next)) == null)
						throw new ApiException(amazon.lib.Result.UserUnknown, "no member " + next);
					int before = owner(record);
					setMembers(record, members(record).Where(m => m != next).Concat(new[] { before }));
					map(record, "access")[before.ToString()] = Admin;
					record["owner"] = next;
				}
				else
					record[field.Key] = field.Value;
				record["updated"] = DateTime.UtcNow.ToString("s");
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
			var pic = call.Files.FirstOrDefault(f => f.Name == "pic");
			if (pic == null)
				throw new ApiException(amazon.lib.Result.InvalidParameters, "no picture");
			string name = "files/thumbnails/" + id + (pic.ContentType == "image/png" ? ".png" : ".jpg");
			change(call, id, record =>
			{
				System.IO.Directory.CreateDirectory(System.IO.Path.Combine(call.Store.Folder, "files", "thumbnails"));
				System.IO.File.WriteAllBytes(System.IO.Path.Combine(call.Store.Folder, name), pic.Content);
				record["thumbnail"] = call.Server.Url + "/" + name;
				return 0;
			});
			return null;
		}

		/// <summary>
		/// Invites e-mails (a JSON list; v3: one "email") with an access: an account joins the team, another e-mail
		/// waits invited. A list with no e-mail, or with something that is not one, is refused.
		/// </summary>
		[Api("project/teamInvite2")]
		[Api("project/teamInvite")]
		static JsonData Invite(Call call)
		{
			string id = call.Require("pid");
			var emails = call["invitations"] != null
				? JsonMapper.ToObject(call["invitations"]).Cast<JsonData>().Select(e => ((string)e).Trim()).ToArray()
				: new[] { call.Require("email").Trim() };
			int level = int.Parse(call["access"] ?? call.Require("accessLevel"));
			if (emails.Length == 0 || emails.Any(e => e.IndexOf('@') <= 0 || e.IndexOf('@') == e.Length - 1))
				throw new ApiException(amazon.lib.Result.ERR_INVALID_SHARE_EMAIL, "not an e-mail: " + string.Join(", ", emails));
			var data = new JsonData();
			foreach (var key in new[] { "invited", "added" })
			{
				data[key] = new JsonData();
				data[key].SetJsonType(JsonType.Array);
			}
			change(call, id, record =>
			{
				checkManager(call, record);
				var invitations = array(record, "invitations");
				foreach (var email in emails)
				{
					var account = call.Store.AccountByEmail(email);
					bool known = account != null
						? account.Id == owner(record) || members(record).Contains(account.Id)
						: invitations.Cast<JsonData>().Any(i => string.Equals((string)i["email"], email, StringComparison.OrdinalIgnoreCase));
					if (known)
						continue;
					if (account != null)
					{
						setMembers(record, members(record).Concat(new[] { account.Id }));
						map(record, "access")[account.Id.ToString()] = level;
					}
					else
					{
						var invitation = new JsonData();
						invitation["email"] = email;
						invitation["access"] = level;
						invitations.Add(invitation);
					}
					var user = new JsonData();
					user["email"] = email;
					user["fullname"] = account != null ? account.FullName : string.Empty;
					var item = new JsonData();
					item["user"] = user;
					data[account != null ? "added" : "invited"].Add(item);
				}
				var slots = new JsonData();
				slots["busy"] = 1 + members(record).Count + invitations.Count;
				slots["total"] = Math.Max((int)slots["busy"], 10);
				data["slots"] = slots;
				return 0;
			});
			CloudServer.Log("project " + id + ": invited " + string.Join(", ", emails) + " with access " + level);
			return data;
		}

		/// <summary>Gives a member or an invited e-mail a new access (NONE: out of the team); the owner's stays.</summary>
		[Api("project/teamEditAccess2")]
		[Api("project/teamEditAccess")]
		static JsonData EditAccess(Call call)
		{
			var rights = call["rights"] != null ? JsonMapper.ToObject(call["rights"]).Cast<JsonData>()
				.Select(r => new { id = int.Parse(r["id"].ToString()), level = (int)r["accesslevel"] }).ToArray()
				: new[] { new { id = int.Parse(call.Require("member_id")), level = int.Parse(call.Require("access")) } };
			string project = pid(call);
			return change(call, project, record =>
			{
				checkManager(call, record);
				foreach (var right in rights)
				{
					setAccess(record, right.id, right.level);
					CloudServer.Log("project " + project + ": member " + right.id + " access " + right.level);
				}
				return (JsonData)null;
			});
		}

		static void setAccess(JsonData record, int id, int level)
		{
			if (id == owner(record))
				throw new ApiException(amazon.lib.Result.AccessDenied, "the owner's access is the owner's");
			if (id < 0)
			{
				var invitations = array(record, "invitations");
				int i = -id - 1;
				if (i >= invitations.Count)
					throw new ApiException(amazon.lib.Result.UserUnknown, "no invitation " + id);
				if (level == NoAccess)
				{
					var kept = invitations.Cast<JsonData>().Where((x, k) => k != i).ToList();
					invitations.Clear();
					foreach (var x in kept)
						invitations.Add(x);
				}
				else
					invitations[i]["access"] = level;
				return;
			}
			if (!members(record).Contains(id))
				throw new ApiException(amazon.lib.Result.UserUnknown, "no member " + id);
			if (level == NoAccess)
			{
				setMembers(record, members(record).Where(m => m != id));
				var levels = map(record, "access");
				var rest = new JsonData();
				rest.SetJsonType(JsonType.Object);
				foreach (var key in levels.Keys.Where(k => k != id.ToString()))
					rest[key] = levels[key];
				record["access"] = rest;
			}
			else
				map(record, "access")[id.ToString()] = level;
		}

		/// <summary>A member with no access to the project gets the view access.</summary>
		[Api("project/share")]
		static JsonData Share(Call call)
		{
			int memberId = int.Parse(call.Require("member_id"));
			return change(call, call.Require("pid"), record =>
			{
				checkManager(call, record);
				setAccess(record, memberId, Viewer);
				return (JsonData)null;
			});
		}

		/// <summary>Takes back an invitation not yet taken.</summary>
		[Api("project/teamPendingRemove")]
		static JsonData PendingRemove(Call call)
		{
			int id = int.Parse(call.Require("user_id"));
			return change(call, pid(call), record =>
			{
				checkManager(call, record);
				if (id >= 0)
					throw new ApiException(amazon.lib.Result.UserUnknown, "no invitation " + id);
				setAccess(record, id, NoAccess);
				return (JsonData)null;
			});
		}

		/// <summary>The members of a licence (the accounts its "members" name), each with its role in it.</summary>
		[Api("license/getTeam")]
		static JsonData LicenseTeam(Call call)
		{
			var user = call.User;
			string lid = call.Require("lid");
			var license = call.Store.License(lid);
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
				var m = entry(account.Id, account.Email, account.FullName, NoAccess, false);
				m["role"] = roles != null && roles.ContainsKey((string)email) ? (int)roles[(string)email] : CollaboratorRole;
				list.Add(m);
			}
			var data = new JsonData();
			data["entities"] = list;
			return data;
		}
	}
}
