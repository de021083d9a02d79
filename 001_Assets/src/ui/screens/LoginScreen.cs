using System;
using UnityEngine;
using aux;
using application.logic;
using ui.common;

namespace ui.screens
{
	/// <summary>
	/// The login screen: shown over the current screen when the cloud wants an authorization
	/// (no stored session, expired ticket, logout); it logs in and then calls again those who asked for it.
	/// </summary>
	public sealed class LoginScreen : ui.common.Screen
	{
		[SerializeField]
		private Element login;
		[SerializeField]
		private Element password;
		[SerializeField]
		private Element loginButton;
		[SerializeField]
		private Element errorMessage;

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
				if (OriginalState == value)
					return;

				OriginalState = value;
				if (!OriginalState)
				{
					Debug.Log("Login screen: authorization needed");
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
			onAuthorized += action;
			Minimized = false;
		}

		public bool Login(string userName, string userPassword)
		{
			var revisionControl = Singleton<RevisionControl>.Instance;
			if (!revisionControl.Login(userName, userPassword, revisionControl.Region))
			{
				errorMessage.Title = UserText.loginInformationHasExpired;
				return false;
			}
			errorMessage.Title = string.Empty;
			password.Title = string.Empty;
			Minimized = true;

			var action = onAuthorized;
			onAuthorized = null;
			if (action != null)
				action();
			return true;
		}

		protected override void Awake()
		{
			base.Awake();
			loginButton.clickCallback += () => Login(login.Title, password.Title);
		}

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			if (from == ScreensEnum.MODAL_SCREEN && !Minimized && !Singleton<RevisionControl>.Instance.NeedAuthorization)
				Minimized = true;
		}
	}
}
