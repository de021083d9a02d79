using System;
using System.Collections.Generic;
using LitJson;

namespace vim
{
	/// <summary>The user as the web API describes it, its licences and services, and the project it has open.</summary>
	public partial class UserInfo
	{
		/// <summary>A user from the web API's user record (userGet).</summary>
		public UserInfo(JsonData data)
		{
			// Each value is read through str, so a missing key gives null rather than an
			// exception.
			EMail = str(data, "email");
			FirstName = str(data, "firstname");
			LastName = str(data, "lastname");
			UserId = str(data, "id");
			AvatarUrl = str(data, "avatar");
			JsonData v;
			if (data.TryGetValue("pending", out v) && v != null && v.IsBoolean)
				pending = (bool)v;
		}

		static string str(JsonData data, string key)
		{
			JsonData v;
			// Strings are taken as they are and other JSON values as their JSON text, so an id of
			// 42 becomes "42".
			return data != null && data.TryGetValue(key, out v) && v != null ? (v.IsString ? (string)v : v.ToJson()) : null;
		}

		/// <summary>Takes the user's licences from the web API's answer ({ "entities": [ { id, name, role, region, frozen } ] } or a list).</summary>
		public void SetLicenses(JsonData data)
		{
			JsonData list = data;
			// Accepts either an object with an "entities" array or a bare array; anything else
			// gives an empty list.
			if (data != null && data.IsObject)
				data.TryGetValue("entities", out list);
			var res = new List<License>();
			if (list != null && list.IsArray)
				foreach (JsonData l in list)
				{
					var lic = new License { name = str(l, "name"), region = str(l, "region") };
					int n;
					if (l.TryGetValue("id", out n)) lic.id = n;
					if (l.TryGetValue("role", out n)) lic.role = (UserRole)n;
					bool frozen;
					if (l.TryGetValue("frozen", out frozen)) lic.frozen = frozen;
					res.Add(lic);
				}
			// The new list is built first and swapped in under the lock, so readers of licenses
			// never see a half-filled list.
			lock (licenses)
			{
				licenses.Clear();
				licenses.AddRange(res);
			}
			raiseChange();
		}

		/// <summary>Takes the services of the user's region (v4): storage and notification endpoints, and what the plan allows.</summary>
		public void UpdateCaps_v4(JsonData data)
		{
			JsonData v;
			// Members missing from the answer leave the previous values unchanged.
			if (data.TryGetValue("storage", out v) && v != null)
				ServerStorage = JsonMapper.ToObject<ServerInfo>(v.ToJson());
			if (data.TryGetValue("notification", out v) && v != null)
				ServerNotification = JsonMapper.ToObject<ServerInfo>(v.ToJson());
			bool b;
			if (data.TryGetValue("issues", out b)) Caps.Issues = b;
			if (data.TryGetValue("screen_sharing", out b)) Caps.ScreenSharing = b;
			// Set even when none of the members above were present.
			State = UserState.v4;
			raiseChange();
		}

		//----- the project open in the viewer ---------------------------------------
		public static vib.ProjectReference ProjectRef { get; private set; }
		public static event Action OnProjectRefOpen;
		public static event Action OnProjectRefClose;

		public static void ProjectRefOpen(vib.ProjectReference reference)
		{
			// An already open project is closed first, so OnProjectRefClose runs for it before the
			// new reference is set.
			if (ProjectRef != null)
				ProjectRefClose();
			ProjectRef = reference;
			var ev = OnProjectRefOpen;
			if (ev != null) ev();
		}

		public static void ProjectRefClose()
		{
			if (ProjectRef == null)
				return;
			// Raised before ProjectRef is cleared, so handlers can still read the project that is
			// closing.
			var ev = OnProjectRefClose;
			if (ev != null) ev();
			ProjectRef = null;
		}
	}
}
