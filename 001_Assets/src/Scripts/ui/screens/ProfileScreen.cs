/*
 * Profile screen for editing a user's name, email, email preference, avatar and password. Opening
 * it by clearing Minimized reloads user data when online and switches the feature state to modal;
 * closing reverts that state. While open, it listens for Trace errors and warnings and shows them
 * inline under the active tab. Save handlers validate fields locally, report problems through
 * Trace, which loops back to the inline labels, send only changed values to
 * RevisionControl.UserEdit, and on success update the cached s fields that later comparisons use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using iGUI;
using aux;
using amazon.lib;
using application.logic;
using ui.common;

namespace ui.screens
{
	public partial class ProfileScreen : ui.common.Screen
	{
		[SerializeField]
		private ProfileAnimator animator;
		[SerializeField]
		private Element close;
		[SerializeField]
		private Element logout;
		[SerializeField]
		private Element saveProfile;
		[SerializeField]
		private Element saveSecurity;
		[SerializeField]
		private Element changeAvatarBtn;
		[SerializeField]
		private Texture2D defaultTex;
		[SerializeField]
		private iGUIImage img;
		[SerializeField]
		private ProfileTextField firstNameField;
		[SerializeField]
		private ProfileTextField lastNameField;
		[SerializeField]
		private ProfileTextField emailField;
		[SerializeField]
		private ProfileTextField oldPassField;
		[SerializeField]
		private ProfileTextField newPassField;
		[SerializeField]
		private ProfileTextField confirmPassField;
		[SerializeField]
		private ToggleButton receiveEmailsTgl;
		[SerializeField]
		private Element errorProfile;
		[SerializeField]
		private Element errorPassword;
		[SerializeField]
		private Element saveSuccessProfile;
		[SerializeField]
		private Element saveSuccessPassword;

		/// <summary>
		/// The s fields hold the values last loaded from or saved to the server; SaveProfileClick
		/// compares the inputs against them to detect changes.
		/// </summary>
		[NonSerialized]
		private string sEmail;
		[NonSerialized]
		private string sFirstname;
		[NonSerialized]
		private string sLastname;
		[NonSerialized]
		private string sAvatar;
		[NonSerialized]
		private bool receiveEmails;
		/// <summary>
		/// Avatar to save: a local file path after picking, the server URL after Refresh or a
		/// successful upload.
		/// </summary>
		[NonSerialized]
		private string sNewAvatar = string.Empty;

		public override bool Minimized
		{
			get { return OriginalState; }
			set
			{
				// Assigning the current state again does nothing.
				if (OriginalState == value)
					return;

				// While authorization is needed, opening is redirected to the login screen and
				// this screen stays minimized.
				if (Singleton<RevisionControl>.Instance.NeedAuthorization && !value)
				{
					Singleton<LoginScreen>.Instance.Minimized = false;
					return;
				}

				OriginalState = value;
				if (!OriginalState)
				{
					// When offline, the fields keep their last values; the connection handler in
					// Start refreshes once the connection returns.
					if (amazon.lib.Web.LastConnected)
						Refresh();

					// Opening enters MODAL_SCREEN; closing asks the controller to revert its
					// state.
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.MODAL_SCREEN;
				}
				else
				{
					Singleton<FeaturesController>.Instance.RevertState();
				}
			}
		}

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// When the feature state leaves MODAL_SCREEN while this screen is open, the screen
			// minimizes itself.
			if (from == ScreensEnum.MODAL_SCREEN && !Minimized)
				Minimized = true;
		}

		protected override void Awake()
		{
			base.Awake();

			// Trace subscriptions are added on open and removed on close, so inline messages
			// appear only while the screen is visible.
			OriginalStateChanged += (bool minimized) =>
			{
				if (minimized)
				{
					Trace.ErrorReceiver -= ReceiveError;
					Trace.WarningReceiver -= ReceiveError;
					Trace.ConfermationReceiver -= ReceiveConfirmation;
				}
				else
				{
					Trace.ErrorReceiver += ReceiveError;
					Trace.WarningReceiver += ReceiveError;
					Trace.ConfermationReceiver += ReceiveConfirmation;
				}
			};

			close.clickCallback += Close;
			logout.clickCallback += () =>
			{
				Close();
				Singleton<RevisionControl>.Instance.Logout();
				Singleton<LoginScreen>.Instance.Minimized = false;
			};
			// The toggle flips its own state on click; the new state is read only at save time.
			receiveEmailsTgl.clickCallback += () => { receiveEmailsTgl.Toggle(); };
			saveProfile.clickCallback += SaveProfileClick;
			saveSecurity.clickCallback += SaveSecurityClick;
			changeAvatarBtn.clickCallback += PickAvatar;

			changeAvatarBtn.enabled = false;
			changeAvatarBtn.enabled = true;
		}

		protected override void Start()
		{
			base.Start();

			// Save and avatar buttons are blocked while offline; the handler below keeps them in
			// step and refreshes an open screen on reconnect.
			saveProfile.Blocked = !amazon.lib.Web.LastConnected;
			saveSecurity.Blocked = !amazon.lib.Web.LastConnected;
			changeAvatarBtn.Blocked = !amazon.lib.Web.LastConnected;

			amazon.lib.Web.OnConnectionChanged += (bool connected) =>
			{
				saveProfile.Blocked = !connected;
				saveSecurity.Blocked = !connected;
				changeAvatarBtn.Blocked = !connected;

				if (!Minimized && connected)
					Refresh();
			};
		}

		private void ShowProfileSavedMsg()
		{
			ClearAllMessages();
			saveSuccessProfile.enabled = true;
		}

		private void ShowPasswordSavedMsg()
		{
			ClearAllMessages();
			saveSuccessPassword.enabled = true;
		}

		private void SetProfileError(string s)
		{
			errorProfile.label.text = s;
			saveSuccessProfile.enabled = false;
		}

		private void SetSecurityError(string s)
		{
			errorPassword.label.text = s;
			saveSuccessPassword.enabled = false;
		}

		private void ClearAllMessages()
		{
			errorProfile.label.text = string.Empty;
			errorPassword.label.text = string.Empty;
			saveSuccessProfile.enabled = false;
			saveSuccessPassword.enabled = false;
		}

		private void ReceiveError(string message, string title)
		{
			ClearAllMessages();
			// Messages go to the label of the tab currently shown.
			if (animator.Current == ProfileAnimator.Tabs.PROFILE)
				SetProfileError(message);
			else
				SetSecurityError(message);
		}

		private void ReceiveConfirmation(string message, string okTitle, string cancelTitle, Func<bool, bool> action)
		{
			Debug.LogError("confirmation is not supported");
		}

		private void PickAvatar()
		{
			// Opens the picture picker; GetAvatar receives its result.
			Singleton<AttachPictureWindow>.Instance.BeginInvoke(GetAvatar, AttachPictureWindow.FilterMode.PICTURE);
		}

		private void GetAvatar(bool result, string path)
		{
			// Cancelled or empty picks change nothing.
			if (!result || string.IsNullOrEmpty(path))
				return;

			string lowerPath = path.ToLower();
			// Only .jpg and .png files, in any letter case, are accepted; others are ignored. The
			// file only becomes a pending path and a preview here, and SaveProfileClick uploads it
			// later.
			if (lowerPath.EndsWith(".jpg") || lowerPath.EndsWith(".png"))
			{
				sNewAvatar = path;
				byte[] bytes = System.IO.File.ReadAllBytes(path);
				// LoadImage resizes this 2x2 texture to the image's real size.
				Texture2D texture = new Texture2D(2, 2);
				texture.LoadImage(bytes);
				SetPreview(texture);
			}
		}

		private void Refresh()
		{
			ClearAllMessages();
			// Close is hidden for pending enterprise users; a successful profile save clears
			// pending, so a later Refresh shows it again.
			close.enabled = !(vim.HostApp.IsEnterprise && vim.UserInfo.CurrentUser.pending);

			bool ignoredFirst, ignoredSecond;
			if (RevisionControl.UserData(out sEmail, out sFirstname, out sLastname, out sAvatar, out receiveEmails, out ignoredFirst, out ignoredSecond) == Result.OK)
			{
				firstNameField.SetText(sFirstname);
				lastNameField.SetText(sLastname);
				emailField.SetText(sEmail);
				receiveEmailsTgl.CurrentState = receiveEmails ? 1 : 0;
				RefreshImg(sAvatar);
				// Setting sNewAvatar equal to sAvatar leaves no avatar change pending.
				sNewAvatar = sAvatar;
			}

			emailField.Toggle(vim.HostApp.IsEnterprise);
			saveProfile.Blocked = !amazon.lib.Web.LastConnected;
		}

		private bool IsNullOrWhiteSpace(string s)
		{
			return iGUIHelper.IsNullOrWhiteSpace(s);
		}

		private bool isSecurityChanged()
		{
			// Any non-empty password field counts as an attempted change.
			return oldPassField.Value != string.Empty || newPassField.Value != string.Empty || confirmPassField.Value != string.Empty;
		}

		private void SaveSecurityClick()
		{
			ClearAllMessages();

			bool securityChanged = isSecurityChanged();
			if (securityChanged)
			{
				if (IsNullOrWhiteSpace(oldPassField.Value))
				{
					Trace.Warning(UserText.pleaseEnterYourOldPassword);
					return;
				}
				if (IsNullOrWhiteSpace(newPassField.Value))
				{
					Trace.Warning(UserText.pleaseEnterYourNewPassword);
					return;
				}
				// Length counts raw characters, e.g. a 5-character password is rejected.
				if (newPassField.Value.Length < 6)
				{
					Trace.Warning(UserText.thePasswordMustBeAtLeast6CharactersLong);
					return;
				}
				if (!string.Equals(newPassField.Value, confirmPassField.Value))
				{
					Trace.Warning(UserText.newPasswordAndPasswordConfirmationDontMatch);
					return;
				}
			}
			else
			{
				// With all three fields empty, it warns to enter the old password instead of
				// saving.
				Trace.Warning(UserText.pleaseEnterYourOldPassword);
				return;
			}

			Dictionary<string, string> errors;
			// Only the two password arguments are non-null here; the profile save fills the other
			// fields.
			ResultInfo info = RevisionControl.UserEdit(securityChanged ? oldPassField.Value : null, securityChanged ? newPassField.Value : null, null, null, null, null, out errors);
			if (info.res == Result.OK)
			{
				// Clearing the fields makes isSecurityChanged false again.
				ShowPasswordSavedMsg();
				oldPassField.SetText(string.Empty);
				newPassField.SetText(string.Empty);
				confirmPassField.SetText(string.Empty);
				return;
			}

			// Server field errors become one message, of which only the password entry is shown;
			// Trace.Error reaches ReceiveError while the screen is open.
			if (errors != null && errors.Count > 0)
			{
				StringBuilder builder = new StringBuilder();
				if (errors.ContainsKey("password"))
				{
					builder.Append("Password: ");
					builder.Append(errors["password"]);
				}
				Trace.Error(builder.ToString());
			}
			else
			{
				Trace.Error(info.info);
			}
		}

		private void SaveProfileClick()
		{
			ClearAllMessages();

			string email = emailField.Value;
			string firstName = firstNameField.Value;
			string lastName = lastNameField.Value;

			// A field counts as changed when it differs from its cached value or is itself
			// invalid, so an invalid field always reaches the checks below, e.g. a cached first
			// name "Al" with input "A" counts as changed and is then rejected as short. Email is
			// skipped when its field is read-only.
			bool emailChanged = !emailField.IsReadOnly() && (!string.Equals(sEmail, email) || IsNullOrWhiteSpace(email) || email.Length < 3);
			bool firstNameChanged = !string.Equals(sFirstname, firstName) || (IsNullOrWhiteSpace(firstName) || firstName.Length < 2);
			bool lastNameChanged = !string.Equals(sLastname, lastName) || (IsNullOrWhiteSpace(lastName) || lastName.Length < 2);
			bool avatarChanged = !string.Equals(sAvatar, sNewAvatar);

			bool? newReceiveEmails;
			// null means the preference is unchanged; otherwise it carries the new toggle state.
			if (receiveEmails == receiveEmailsTgl.IsOn)
				newReceiveEmails = null;
			else
				newReceiveEmails = receiveEmailsTgl.IsOn;

			// With nothing changed it returns without a message.
			if (!emailChanged && !firstNameChanged && !lastNameChanged && !avatarChanged && !newReceiveEmails.HasValue)
				return;

			if (emailChanged)
			{
				if (IsNullOrWhiteSpace(email) || email.Length < 3)
				{
					Trace.Error("new email is short");
					return;
				}
			}
			if (firstNameChanged)
			{
				if (IsNullOrWhiteSpace(firstName) || firstName.Length < 2)
				{
					Trace.Error("first name is short");
					return;
				}
			}
			if (lastNameChanged)
			{
				if (IsNullOrWhiteSpace(lastName) || lastName.Length < 2)
				{
					Trace.Error("last name is short");
					return;
				}
			}

			Dictionary<string, string> errors;
			// Unchanged fields are sent as null.
			ResultInfo info = RevisionControl.UserEdit(null, null, firstNameChanged ? firstName : null, lastNameChanged ? lastName : null, emailChanged ? email : null, newReceiveEmails, out errors);
			string avatarUrl = null;
			// The avatar is uploaded only after the profile edit succeeds; a failed upload or URL
			// lookup drops the avatar from the local update, but success is still shown.
			if (info.res == Result.OK)
			{
				if (avatarChanged)
				{
					if (RevisionControl.UserAvatarUpload(sNewAvatar, null) == Result.OK)
					{
						if (amazon.lib.Web.GetAvatar(ref avatarUrl, null) == Result.OK)
						{
							vim.UserInfo.CurrentUser.UpdateAvatar(avatarUrl);
							// Both caches get the server URL, so the next save sees no avatar
							// change.
							sAvatar = sNewAvatar = avatarUrl;
							Singleton<services.AccountController>.Instance.UpdateAvatar();
						}
						else
						{
							avatarChanged = false;
						}
					}
					else
					{
						avatarChanged = false;
					}
				}

				// The local user record receives only the changed values.
				vim.UserInfo.CurrentUser.Change(firstNameChanged ? firstName : null, lastNameChanged ? lastName : null, emailChanged ? email : null, avatarChanged ? sNewAvatar : null);
				ShowProfileSavedMsg();
				// Copies the saved inputs into the caches so the next comparison starts from them.
				update_profile();
				// Clearing pending lets the next Refresh show Close for enterprise users.
				vim.UserInfo.CurrentUser.pending = false;
				Singleton<LastLoginSaver>.Instance.SaveLastAuthentication(Singleton<RevisionControl>.Instance.Ticket, Singleton<RevisionControl>.Instance.Region);
				return;
			}

			if (errors != null && errors.Count > 0)
			{
				StringBuilder builder = new StringBuilder();
				// hasPrevious puts newlines between field messages, e.g. firstname and email
				// errors give "First Name: ..." then "Email: ..." on the next line.
				bool hasPrevious = false;
				if (errors.ContainsKey("firstname"))
				{
					builder.Append("First Name: ");
					builder.Append(errors["firstname"]);
					hasPrevious = true;
				}
				if (errors.ContainsKey("lastname"))
				{
					if (hasPrevious)
						builder.Append("\n");
					builder.Append("Last Name: ");
					builder.Append(errors["lastname"]);
					hasPrevious = true;
				}
				if (errors.ContainsKey("email"))
				{
					if (hasPrevious)
						builder.Append("\n");
					builder.Append("Email: ");
					builder.Append(errors["email"]);
					hasPrevious = true;
				}
				if (errors.ContainsKey("password"))
				{
					if (hasPrevious)
						builder.Append("\n");
					builder.Append("Password: ");
					builder.Append(errors["password"]);
				}
				Trace.Error(builder.ToString());
			}
			else
			{
				Trace.Error(info.info);
			}
		}

		private void update_profile()
		{
			sFirstname = firstNameField.Value;
			sLastname = lastNameField.Value;
			sEmail = emailField.Value;
			receiveEmails = receiveEmailsTgl.IsOn;
			sAvatar = sNewAvatar;
		}

		private void RefreshImg(string path)
		{
			// A non-empty path is downloaded with point filtering and delivered to SetPreview; an
			// empty one passes null to SetPreview, which hands it to TextureCache along with
			// defaultTex.
			if (!string.IsNullOrEmpty(path))
				ProjectHelper.RequestToDownloadImage(path, true, UnityEngine.FilterMode.Point, SetPreview);
			else
				SetPreview(null);
		}

		private void SetPreview(Texture texture)
		{
			TextureCache.RefreshGameObjectTexture(img, texture, defaultTex);
		}

		private void Close()
		{
			// Closing goes through Minimized, so the feature state is reverted and Trace handlers
			// are removed.
			Minimized = true;
		}
	}
}
