/*
 * Implements the account calls of the web API on top of Request and Upload. Login first switches
 * to the requested region's server, then posts the credentials. It reads the ticket and profile
 * fields from the answer and has the account database make the current user; a region in the
 * answer replaces the caller's. The other calls check tickets, list regions, and read or upload
 * the avatar. Project creation makes the project in the cloud, takes its id as the bucket name,
 * and updates the storage user's credentials for it.
 */
using System;
using System.Collections.Generic;
using LitJson;
using vim;

namespace amazon.lib
{
	/// <summary>The web API calls that deal in the account: login ticket, region, avatar, servers.</summary>
	public static partial class Web
	{
		/// <summary>Logs in: the server answers the ticket ("token"), the user's id, avatar and region;
		/// the ticket becomes the current user's. region: the one asked (null: the server picks) and then the one used.</summary>
		public static ITicket GetAuthTicket(string userName, char[] password, ref ServerNode region, out ResultInfo resInfo, out string avatar, string secret = null)
		{
			avatar = null;
			// The region is switched first so the credentials go to its server. With no region
			// given, a server must already be set, or login stops here.
			var changed = ChangeRegion(region);
			if (!changed.IsOk)
			{
				resInfo = changed;
				return null;
			}
			// Parameters travel as alternating names and values; a null password is sent as empty
			// text.
			var prms = new List<string> { "email", userName, "password", new string(password ?? new char[0]) };
			// The secret is added only when given, as one more name and value pair.
			if (!string.IsNullOrEmpty(secret)) { prms.Add("secret"); prms.Add(secret); }
			var data = Request(Methods.userAuth, out resInfo, prms.ToArray());
			if (!resInfo.IsOk || data == null)
				return null;
			string token, userId, name;
			if (!data.TryGetValue("token", out token) || string.IsNullOrEmpty(token))
			{
				// An OK answer that holds no token is turned into a login failure.
				resInfo = new ResultInfo(Result.ERROR_LOGIN_FAIL, "no ticket in the answer");
				return null;
			}
			data.TryGetValue("avatar", out avatar);
			data.TryGetValue("id", out userId);
			// A missing display name falls back to the login name.
			if (!data.TryGetValue("name", out name)) name = userName;
			JsonData node;
			if (data.TryGetValue("region", out node) && node != null && node.IsObject)
				region = JsonMapper.ToObject<ServerNode>(node.ToJson());
			var ticket = S3Sample.AccountDB.CreateTicketAndCurrentUser(userName, name, token, avatar, userId, region);
			// The secret is set on the ticket after the account database creates it.
			ticket.Secret = secret;
			return ticket;
		}

		/// <summary>Whether a ticket is still accepted by the server.</summary>
		public static Result CheckTicket(ITicket ticket)
		{
			// A null ticket is reported as missing credentials, without sending a request.
			return ticket == null ? Result.ERROR_NO_CREDENTIALS : CheckTicket(ticket.Value);
		}

		public static Result CheckTicket(string ticketValue)
		{
			if (string.IsNullOrEmpty(ticketValue))
				return Result.ERROR_NO_CREDENTIALS;
			Result res;
			// Only the Result is used; the answer's data is ignored.
			Request(Methods.userCheckTicket, out res, TICKET_TAG, ticketValue);
			return res;
		}

		/// <summary>Uses a region's server from now on (a region without an address keeps the current one).</summary>
		public static ResultInfo ChangeRegion(ServerNode region)
		{
			if (region == null || string.IsNullOrEmpty(region.url))
				return ServerUrl != null ? ResultInfo.Ok : new ResultInfo(Result.ERROR_NO_CONNECTION, "no server address is set");
			if (!Uri.IsWellFormedUriString(region.url, UriKind.Absolute))
				return new ResultInfo(Result.InvalidArgument, "bad server address: " + region.url);
			ServerUrl = region.url;
			return ResultInfo.Ok;
		}

		/// <summary>The regions the server offers.</summary>
		public static Result GetServersList(out ServerNodes nodes)
		{
			nodes = null;
			ResultInfo res;
			var data = Request(Methods.serverNodes, out res);
			if (res.IsOk && data != null)
				nodes = JsonMapper.ToObject<ServerNodes>(data.ToJson());
			return res.res;
		}

		/// <summary>The current user's avatar address.</summary>
		public static Result GetAvatar(out string avatar)
		{
			avatar = null;
			if (!UserInfo.IsLogin)
				return Result.ERROR_NOT_LOGED_ON;
			ResultInfo res;
			var data = Request(Methods.userGet, out res);
			if (res.IsOk && data != null)
				data.TryGetValue("avatar", out avatar);
			return res.res;
		}

		/// <summary>Uploads a new avatar image (if given), then reads the avatar's address.</summary>
		public static Result GetAvatar(ref string avatarUrl, byte[] newAvatar)
		{
			if (newAvatar != null)
			{
				Result up;
				Upload(Methods.avatarUpload, new List<MultipartFormDataItem> { new MultipartFormDataItem { name = "file", filename = "avatar.png", content_type = "image/png", content = newAvatar } }, out up);
				// A failed upload returns before the avatar is read, leaving avatarUrl unchanged.
				if (up != Result.OK)
					return up;
			}
			string avatar;
			var res = GetAvatar(out avatar);
			// avatarUrl changes only on success; otherwise it keeps the caller's value.
			if (res == Result.OK)
				avatarUrl = avatar;
			return res;
		}

		/// <summary>The storage user of the current account for a new project: the cloud makes the project (its title,
		/// on the licence), whose id the project takes, and answers the storage credentials for it.</summary>
		internal static ResultInfo CreateUserForNewProject(out User user, vib.Project project, string licenseId)
		{
			var res = User.GetUser(out user, false, null);
			if (!res.IsOk)
				return res;
			// A missing licence id is sent as empty text.
			var data = Request(Methods.projectCreate, out res, "title", project.Title, "lid", licenseId ?? string.Empty);
			if (!res.IsOk)
				return res;
			// The cloud's id for the new project becomes its bucket name before the credentials
			// are updated for that bucket.
			project.Params.bucketName = data["id"].ToString();
			return user.UpdateCredentials(user.Token, project.Params.bucketName, data);
		}
	}
}
