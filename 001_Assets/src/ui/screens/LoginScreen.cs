/*
 * Gates actions behind authorization. CallAgainIfAuthorized runs an action at once when
 * RevisionControl needs no authorization; otherwise it keeps the action and shows the screen. A
 * successful Login, or a ticket change that leaves no need for authorization, then hides the
 * screen and runs every kept action once.
 */
using System;
using UnityEngine;
using aux;
using application.logic;
using ui.common;
using ui.text;

namespace ui.screens
{
	/// <summary>
	/// The login screen: shown over the current screen when the cloud wants an authorization (no stored session,
	/// an expired ticket, a logout). Once the user is authorized (he logged in here, or a stored session came back)
	/// it hides and calls again those who asked for it. Its server button shows the server settings (the cloud's address,
	/// the proxy).
	/// </summary>
	public sealed class LoginScreen : ui.common.Screen
	{
		[SerializeField]
		private TextControl login;
		[SerializeField]
		private TextControl password;
		[SerializeField]
		private Element loginButton;
		[SerializeField]
		private Element errorMessage;
		[SerializeField]
		private Element serverSettingsButton;
		[SerializeField]
		private global::ui.screens.login.ServerSettingsView serverSettings;

		private Action onAuthorized;

		public static LoginScreen Instance
		{
			get { return Singleton<LoginScreen>.Instance; }
		}

		public override bool Minimized
		{
			get { return OriginalState; }
			set
			{
				// The same value returns early, so several requests show the screen and push
				// MODAL_SCREEN only once, and hiding reverts the state only once.
				if (OriginalState == value)
					return;

				OriginalState = value;
				if (!OriginalState)
				{
					Debug.Log("Login screen: the cloud wants an authorization");
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.MODAL_SCREEN;
				}
				else
				{
					Singleton<FeaturesController>.Instance.RevertState();
				}
			}
		}

		/// <summary>
		/// Calls <paramref name="action"/> once the user is authorized: now if he is, else after the login.
		/// </summary>
		public void CallAgainIfAuthorized(Action action)
		{
			if (!Singleton<RevisionControl>.Instance.NeedAuthorization)
			{
				action();
				return;
			}
			// Actions gather in one multicast delegate, and all of them run together after a
			// single login.
			onAuthorized += action;
			Minimized = false;
		}

		public bool Login(string userName, string userPassword)
		{
			var revisionControl = Singleton<RevisionControl>.Instance;
			if (!revisionControl.Login(userName, userPassword, revisionControl.Region))
			{
				errorMessage.Title = revisionControl.Result.res.ToMessage();	// the login's own result, as the code words it
				return false;
			}
			// The user name is passed for both parameters of SaveLastUser.
			login.GetComponent<LastLoginSaver>().SaveLastUser(userName, userName);
			Authorized();
			return true;
		}

		private void Authorized()
		{
			// When the screen is already hidden nothing waits, so a ticket change with no pending
			// request, or one right after Login, does nothing.
			if (Minimized)
				return;
			Debug.Log("Login screen: authorized");
			errorMessage.Title = string.Empty;
			password.Value = string.Empty;
			// The screen is hidden first, so FeaturesController has already reverted its state
			// before the kept actions run.
			Minimized = true;

			// Taken and cleared before the call, so an action that asks again through
			// CallAgainIfAuthorized starts a fresh list instead of being wiped.
			var action = onAuthorized;
			onAuthorized = null;
			if (action != null)
				action();
		}

		protected override void Awake()
		{
			base.Awake();
			loginButton.clickCallback += () => Login(login.Value, password.Value);
			password.enterKeyCallback += field => Login(login.Value, password.Value);
			serverSettingsButton.clickCallback += () => serverSettings.Visible = true;
			// A session restored elsewhere changes the ticket, and this hides the screen without
			// the user typing anything.
			Singleton<RevisionControl>.Instance.TicketChanged += ticket =>
			{
				if (!Singleton<RevisionControl>.Instance.NeedAuthorization)
					Authorized();
			};
		}
	}
}
