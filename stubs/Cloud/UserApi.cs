// Part of the cloud stand-in (see CloudServer.cs): the account's calls (user/*, avatar/upload), answered from
// accounts.txt and sessions.txt in the data folder.
using System;
using System.IO;
using System.Linq;
using LitJson;

namespace Cloud
{
	/// <summary>
	/// Every handler except Auth starts from call.User. Answers are built from the account's
	/// fields, and a stored avatar becomes a URL under the server's address. Edit gathers every
	/// error before changing anything, so a rejected edit changes no field; only then does it
	/// rewrite the account's line. An uploaded avatar is named with the account id and the current
	/// ticks, so an earlier picture's file stays. Licence membership matches the e-mail ignoring
	/// case.
	/// </summary>
	static class UserApi
	{
		static string avatarUrl(Call call, Account account)
		{
			return account.Avatar != null ? call.Server.Url + "/" + account.Avatar : string.Empty;
		}

		static JsonData region(Call call)
		{
			var node = new JsonData();
			node["id"] = "local";
			node["url"] = call.Server.Url;
			return node;
		}

		/// <summary>Logs in: the password of an account it holds; answers the session's token, the user and the region.</summary>
		[Api("user/auth")]
		static JsonData Auth(Call call)
		{
			var account = call.Store.AccountByEmail(call.Require("email"));
			if (account == null || account.Password != (call["password"] ?? string.Empty))
				throw new ApiException(amazon.lib.Result.ERROR_AUTHORISATION, "wrong e-mail or password");
			var data = new JsonData();
			data["token"] = call.Store.OpenSession(account);
			data["id"] = account.Id.ToString();
			data["name"] = account.FullName;
			data["avatar"] = avatarUrl(call, account);
			data["region"] = region(call);
			CloudServer.Log("session opened: " + account.Email);
			return data;
		}

		[Api("user/logout")]
		static JsonData Logout(Call call)
		{
			var account = call.User;
			call.Store.CloseSession(call.Store.TokenOfTicket(call["ticket"]));
			CloudServer.Log("session closed: " + account.Email);
			return null;
		}

		[Api("user/checkTicket")]
		static JsonData CheckTicket(Call call)
		{
			var account = call.User;
			return null;
		}

		static JsonData describe(Call call, Account account)
		{
			var data = new JsonData();
			data["id"] = account.Id;
			data["email"] = account.Email;
			data["firstname"] = account.FirstName;
			data["lastname"] = account.LastName;
			data["fullname"] = account.FullName;
			data["avatar"] = avatarUrl(call, account);
			return data;
		}

		/// <summary>The current user (or the one "id" names).</summary>
		[Api("user/get")]
		static JsonData Get(Call call)
		{
			var account = call.User;
			int id;
			if (int.TryParse(call["id"], out id))
			{
				account = call.Store.AccountById(id);
				if (account == null)
					throw new ApiException(amazon.lib.Result.UserUnknown, "no user " + id);
			}
			return describe(call, account);
		}

		/// <summary>The profile's data.</summary>
		[Api("user/data")]
		static JsonData Data(Call call)
		{
			var data = describe(call, call.User);
			data["receiveemails"] = false;
			data["is_employee"] = false;
			data["role"] = "user";
			return data;
		}

		/// <summary>Changes the profile: names, e-mail, and the password when the old one is given right.</summary>
		[Api("user/edit")]
		static JsonData Edit(Call call)
		{
			var account = call.User;
			var errors = new JsonData();
			errors.SetJsonType(JsonType.Object);
			string email = call["email"];
			if (email != null && !string.Equals(email, account.Email, StringComparison.OrdinalIgnoreCase))
			{
				if (email.IndexOf('@') <= 0)
					errors["email"] = "not an e-mail address";
				else if (call.Store.AccountByEmail(email) != null)
					errors["email"] = "the e-mail address is taken";
			}
			if (call["newpassword"] != null && call["oldpassword"] != account.Password)
				errors["password"] = "wrong password";
			if (errors.Count > 0)
			{
				var fields = new JsonData();
				fields["errors"] = errors;
				throw new ApiException(amazon.lib.Result.InvalidParameters, "the profile was not changed", fields);
			}
			if (email != null) account.Email = email;
			if (call["firstname"] != null) account.FirstName = call["firstname"];
			if (call["lastname"] != null) account.LastName = call["lastname"];
			if (call["newpassword"] != null) account.Password = call["newpassword"];
			call.Store.SaveAccount(account);
			CloudServer.Log("profile changed: " + account.Email + " (" + account.FullName + ")");
			return describe(call, account);
		}

		/// <summary>Stores the posted picture as the user's avatar.</summary>
		[Api("avatar/upload")]
		static JsonData AvatarUpload(Call call)
		{
			var account = call.User;
			var file = call.Files.FirstOrDefault();
			if (file == null || file.Content.Length == 0)
				throw new ApiException(amazon.lib.Result.InvalidParameters, "no picture");
			string ext = Path.GetExtension(file.FileName ?? string.Empty);
			account.Avatar = call.Store.SaveFile("avatars/" + account.Id + "-" + DateTime.UtcNow.Ticks + (ext.Length > 0 ? ext : ".png"), file.Content);
			call.Store.SaveAccount(account);
			var data = new JsonData();
			data["avatar"] = avatarUrl(call, account);
			return data;
		}

		/// <summary>The licences (licenses.json: {id, name, region, role, frozen, members: [e-mail...]}) the user is a member of.</summary>
		[Api("user/licenses")]
		static JsonData Licenses(Call call)
		{
			var account = call.User;
			var entities = new JsonData();
			entities.SetJsonType(JsonType.Array);
			foreach (JsonData license in call.Store.ReadRecords("licenses"))
			{
				JsonData members;
				if (license.TryGetValue("members", out members) && members.IsArray && members.Cast<JsonData>().Any(m => string.Equals((string)m, account.Email, StringComparison.OrdinalIgnoreCase)))
					entities.Add(license);
			}
			var data = new JsonData();
			data["entities"] = entities;
			return data;
		}

		/// <summary>The user's limits; the notifier authenticates a client by this call's address (its ticket).</summary>
		[Api("user/getLimits")]
		static JsonData GetLimits(Call call)
		{
			var account = call.User;
			var data = new JsonData();
			data["id"] = account.Id;
			data["email"] = account.Email;
			data["licenses"] = Licenses(call)["entities"].Count;
			return data;
		}
	}
}
