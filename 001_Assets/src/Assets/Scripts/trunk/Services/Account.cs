/*
 * Keeps the current team's users in a list plus a lookup keyed by lowercase email. The list is
 * refreshed from vim.Marker.api when the team changes or a project loads, and it is cleared when a
 * project unloads, except on app quit. Emails resolve to team users, or to display names that fall
 * back to the current user and then to the email itself. The avatar is first set to the default
 * texture, then replaced by a downloaded image, and each non-default texture is released through
 * TextureCache when it is replaced.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using licenses;
using ui.screens;
using UnityEngine;
using vib;

namespace services
{
	/// <summary>
	/// Represents account service.
	/// </summary>
	public sealed partial class AccountController : MonoBehaviour
	{
		[SerializeField] Texture defaultAvatar;
		/// <summary>
		/// Holds the texture shown now; the Avatar setter releases it through TextureCache when
		/// another texture replaces it, unless it is the default.
		/// </summary>
		Texture _avatar;
		
		/// <summary>
		/// Occurs when team changed.
		/// </summary>
		public event Action<List<vib.Project.TeamUser>> TeamChanged;
		public event Action<Texture> AvatarWasChanged;
		/// <summary>
		/// Rebuilt by UpdateTeam from users, with lowercased keys, so it always mirrors the current
		/// list.
		/// </summary>
		readonly Dictionary<string, vib.Project.TeamUser> email2user = new Dictionary<string, vib.Project.TeamUser>();
		List<vib.Project.TeamUser> users = new List<vib.Project.TeamUser>();

		#region [class methods]

		private void Start()
		{
            aux.Singleton<LicensesHelper>.Instance.Initialize();
	        vim.Marker.api.OnTeamChanged += UpdateUsers;
			ProjectOpener.Instance.AfterLoad += (project) => UpdateUsers();
			ProjectOpener.Instance.BeforeUnload += (project, onAppQuit) => { if (!onAppQuit) { ClearUsers(); } };
			RevisionControl.Instance.TicketChanged += (ticket) => { UpdateAvatar(); };
			// Runs after the subscriptions, so an avatar is set at startup even if no ticket
			// change ever arrives.
			UpdateAvatar();
		}

		private void OnDestroy()
		{
			// Going through the setter releases a downloaded texture and raises AvatarWasChanged
			// with null.
			Avatar = null;
		}
        #endregion


		#region [USER]

		/// <summary>
		/// Current user email
		/// </summary>
		public string UserEmail { get { return vim.UserInfo.CurrentUser != null ? vim.UserInfo.CurrentUser.EMail : string.Empty; } }
		/// <summary>
		/// Local user
		/// </summary>
		public vib.Project.TeamUser LocalUser { get { return FindUser(UserEmail); } }
		/// <summary>
		/// Try to find user by email
		/// </summary>
		/// <param name="email"></param>
		/// <returns></returns>
		public vib.Project.TeamUser FindUser(string email)
		{
			if (string.IsNullOrEmpty(email))
			{
				return null;
			}
			vib.Project.TeamUser res;
			return email2user.TryGetValue(email.ToLower(), out res) ? res : null;
		}
		/// <summary>
		/// Try to get user name by email. Return user email when user not found
		/// </summary>
		/// <param name="email"></param>
		/// <returns></returns>
		public string TryResolveUserName(string email)
		{
			if (string.IsNullOrEmpty(email))
			{
				return email;
			}
			var user = FindUser(email);
            if (user != null)
			{
				return user.FullName;
			}
            // Fallback for a current user who is not in the team list; unlike FindUser, this email
            // comparison is case-sensitive.
            if (vim.UserInfo.CurrentUser != null && vim.UserInfo.CurrentUser.EMail == email)
			{
				return vim.UserInfo.CurrentUser.FullName;
			}
			return email;
		}
		#endregion

		#region USERS
		/// <summary>
		/// Get list of users common and basic team 
		/// </summary>
		public List<vib.Project.TeamUser> Users { get { return users; } }

		void UpdateTeam()
		{
			email2user.Clear();
			// If two users share the same lowercased email, the later one overwrites the earlier.
			users.ForEach(u => email2user[u.EMail.ToLower()] = u);
			if (TeamChanged != null)
			{
				TeamChanged(Users);
			}
		}


		void UpdateUsers()
		{
			try
			{
		        // GetTeam assigns the users field through the out parameter; the finally block
		        // rebuilds the lookup and notifies listeners even when it throws.
		        vim.Marker.api.GetTeam(out users);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			finally
			{
				UpdateTeam();
			}
		}

		void ClearUsers()
		{
			// Clears the list in place, so callers holding the list returned by Users also see it
			// empty.
			users.Clear();
			UpdateTeam();
		}
		#endregion

		#region CHANGE_ACCOUNT
		public static void ChangeUser()
		{
			// When no authorization is needed, a confirmation is asked first; the message names
			// the project only when a non-local project is loaded.
			if (RevisionControl.Instance.NeedAuthorization == false)
			{ // suppose log in OK
                Func<bool, bool> onLogoutWanted = (ok) =>
				{
					// Cancel returns true without logging out, so nothing changes.
					if (!ok) { return true; }
					// close any opened tabs/tickets
					RevisionControl.Instance.Logout();
                    LoginScreen.Instance.Minimized = false;// show login screen
					return true;
				};

				var proj = ProjectOpener.Instance.LoadedProject;

                var msg = (proj != null && !proj.IsLocal) ?
                    string.Format(UserText.UnloadWhileLogoutConfirmation, vim.UserInfo.CurrentUser.FullName, vim.UserInfo.CurrentUser.EMail, proj.Title) :
                    string.Format(UserText.LogoutConfirmation, vim.UserInfo.CurrentUser.FullName, vim.UserInfo.CurrentUser.EMail);

                Trace.Confirmation(msg, aux.UserText.LogOut, aux.UserText.Cancel, onLogoutWanted);
			}
			else
			{// log in failed
                LoginScreen.Instance.Minimized = false;// show login screen
			}
		}
		#endregion

		#region AVATAR
		public Texture Avatar
		{
			get { return _avatar; }
			private set
			{
				// Assigning the same texture neither releases it nor raises the event.
				if (_avatar == value)
				{
					return;
				}

				// The default texture is never passed to UnUse.
				if (_avatar != null && _avatar != defaultAvatar) { TextureCache.UnUse(_avatar); }

				_avatar = value;

				if (AvatarWasChanged != null)
				{
					AvatarWasChanged(_avatar);
				}
			}
		}

		public void UpdateAvatar()
		{
			var user = vim.UserInfo.CurrentUser;
			var url = user != null ? user.AvatarUrl : string.Empty;
			UpdateAvatar(url);
		}

		void UpdateAvatar(string url)
		{
			// Resetting first releases the old texture at once and leaves the default shown when
			// the URL is empty or the download yields null.
			Avatar = defaultAvatar;
			if (string.IsNullOrEmpty(url))
			{
				return;
			}

			var callback = new Action<Texture>((texture) =>
			{
				if (texture == null) { return; }
				// A download that finishes while the object is inactive is released and not shown.
				if (!gameObject.activeSelf) { TextureCache.UnUse(texture); return; }
				Avatar = texture;
			});
			ProjectHelper.RequestToDownloadImage(url, true, FilterMode.Bilinear, callback);
		}
		#endregion
	}
}
