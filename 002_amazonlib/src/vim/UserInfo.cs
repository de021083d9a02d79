/*
 * UserInfo holds the signed-in user in a static CurrentUser, along with profile fields, server
 * endpoints, plan capabilities and licences. Setting CurrentUser, UpdateAvatar and Change each
 * raise OnChange so listeners can refresh. The ticket constructor splits the ticket's value with
 * ExtractUserNameAndToken to fill the token, avatar and user id. UpdateAvatar rebuilds the ticket
 * in that same '&'-joined layout. IsLogin depends only on the current user having a ticket.
 */
using System;
using System.Collections.Generic;
using amazon.lib;

namespace vim
{
	/// <summary>The logged-in user of the web API (CurrentUser) with the ticket, region and licences.</summary>
	public partial class UserInfo
	{
		public enum UserState
		{
			anonymous,
			v3,
			v4,
		}

		public enum UserRole
		{
			USER = 0,
			PROJNMR = 1,
			PROJNMR_ADMIN = 2,
			OWNER = 3,
		}

		/// <summary>What the user's plan allows.</summary>
		public struct Capabilities
		{
			public bool Issues;
			public bool ScreenSharing;
		}

		/// <summary>A licence the user can put projects under.</summary>
		public class License
		{
			public int id;
			public string name;
			public UserRole role;
			public string region;
			public bool frozen;
		}

		/// <summary>An endpoint of a server service (storage, notification).</summary>
		public class ServerInfo
		{
			public string protocol = "http";
			public string host;
			public int port;
			public Dictionary<string, string> buckets = new Dictionary<string, string>();

			public bool Ready
			{
				// Only the host is checked; protocol and port keep their defaults.
				get { return !string.IsNullOrEmpty(host); }
			}

			public string GetBucketName(string kind)
			{
				string name;
				// With no mapping, the kind itself is the name: with empty buckets,
				// GetBucketName("x") returns "x".
				return buckets != null && buckets.TryGetValue(kind, out name) ? name : kind;
			}
		}

		static UserInfo currentUser;

		/// <summary>Raised when the current user or its data changes.</summary>
		public static event Action OnChange;

		public static UserInfo CurrentUser
		{
			get { return currentUser; }
			set
			{
				currentUser = value;
				raiseChange();
			}
		}

		public static ITicket CurrentTicket
		{
			// The field is read once into a local, so the null check and the Ticket read see the
			// same user even if CurrentUser is set meanwhile.
			get { var u = currentUser; return u == null ? null : u.Ticket; }
		}

		public static bool IsLogin
		{
			get { return CurrentTicket != null; }
		}

		public static string CurrentUserEMail
		{
			get { var u = currentUser; return u == null ? null : u.EMail; }
		}

		static void raiseChange()
		{
			// The handler is copied first so that an unsubscribe between the check and the call
			// cannot leave a null to invoke.
			var ev = OnChange;
			if (ev != null) ev();
		}

		public ITicket Ticket;
		public string EMail;
		public string FirstName;
		public string LastName;
		public string UserId;
		public string Token;
		public string AvatarUrl;
		/// <summary>Registered but not confirmed yet.</summary>
		public bool pending;
		public UserState State = UserState.anonymous;
		public ServerNode ServerRegion;
		public ServerInfo ServerStorage = new ServerInfo();
		public ServerInfo ServerNotification;
		public Capabilities Caps;
		protected List<License> licenses = new List<License>();

		public UserInfo()
		{
		}

		public UserInfo(ITicket ticket, string email, ServerNode region)
		{
			Ticket = ticket;
			EMail = email;
			ServerRegion = region;
			if (ticket != null)
			{
				string name, token, avatar, userId, errMsg;
				// A ticket that does not parse leaves Token, AvatarUrl and UserId null.
				if (ExtractUserNameAndToken(ticket.Value, out name, out token, out avatar, out userId, out errMsg))
				{
					Token = token;
					AvatarUrl = avatar;
					UserId = userId;
					if (string.IsNullOrEmpty(FirstName)) FirstName = name;
				}
			}
		}

		/// <summary>Another user as a collaboration room knows them.</summary>
		public UserInfo(string userId, string firstName, string lastName, string avatarUrl, string email)
		{
			UserId = userId;
			FirstName = firstName;
			LastName = lastName;
			AvatarUrl = avatarUrl;
			EMail = email;
		}

		public string FullName
		{
			// A null part joins as empty and Trim drops the leftover space: "Ann" with a null last
			// name gives "Ann".
			get { return string.Join(" ", new[] { FirstName, LastName }).Trim(); }
		}

		public License[] GetLicenses()
		{
			// The copy lets callers iterate without holding the lock.
			lock (licenses)
				return licenses.ToArray();
		}

		public void UpdateAvatar(string avatarUrl)
		{
			AvatarUrl = avatarUrl;
			string name, token, avatar, userId, errMsg;
			var t = Ticket;
			// The new ticket keeps the parsed name, token and user id and the old Secret, and
			// swaps in the new avatar. With no ticket, or one that does not parse, only AvatarUrl
			// changes.
			if (t != null && ExtractUserNameAndToken(t.Value, out name, out token, out avatar, out userId, out errMsg))
				Ticket = new ChangedTicket(name + '&' + token + '&' + avatarUrl + '&' + userId, t.Secret);
			raiseChange();
		}

		/// <summary>Changes the given (non-null) fields of the profile.</summary>
		public void Change(string firstName, string lastName, string email, string avatarUrl)
		{
			if (firstName != null) FirstName = firstName;
			if (lastName != null) LastName = lastName;
			if (email != null) EMail = email;
			if (avatarUrl != null) AvatarUrl = avatarUrl;
			raiseChange();
		}

		/// <summary>A ticket is "userName&amp;token&amp;avatar&amp;userId".</summary>
		public static bool ExtractUserNameAndToken(string ticket, out string userName, out string token, out string avatar, out string userId, out string errMsg)
		{
			userName = token = avatar = userId = null;
			// Callers get an empty message on success and a reason on failure.
			errMsg = string.Empty;
			if (string.IsNullOrEmpty(ticket))
			{
				errMsg = "empty ticket";
				return false;
			}
			// For example, "ann&tok" gives userName "ann" and token "tok", with avatar and userId
			// left null. "ann" alone fails, and any fields past the fourth are ignored.
			string[] values = ticket.Split('&');
			if (values.Length < 2)
			{
				errMsg = "invalid ticket format";
				return false;
			}
			userName = values[0];
			token = values[1];
			if (values.Length > 2) avatar = values[2];
			if (values.Length > 3) userId = values[3];
			return true;
		}

		class ChangedTicket : ITicket
		{
			/// <summary>
			/// The value is fixed at construction; only Secret can be reassigned.
			/// </summary>
			readonly string value;

			public ChangedTicket(string value, string secret)
			{
				this.value = value;
				Secret = secret;
			}

			public string Value
			{
				get { return value; }
			}

			public string Secret { get; set; }
		}
	}
}
