using System.Linq;
using ui.common;
using ui.text;
using Xunit;

namespace Program.Tests.Cloud
{
	// Job 2 (sign in, sign out) through the viewer's start against the cloud stand-in: the login screen's fields and
	// button as a user uses them.
	[Collection("PlayerLoop")]
	public class SignInTests
	{
		static void LogIn(string email, string password)
		{
			var screen = CloudStart.Instance("ui.screens.LoginScreen");
			((TextControl)CloudStart.Get(screen, "login")).Value = email;
			((TextControl)CloudStart.Get(screen, "password")).Value = password;
			((Element)CloudStart.Get(screen, "loginButton")).FireOnClick();
			UnityEngine.PlayerLoopHost.Run(10);
		}

		[Fact]
		public void AnAccountLogsInAtTheLoginScreenAndTheNextStartRestoresItsSession()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer();
				Assert.Equal("MODAL_SCREEN", CloudStart.State);

				LogIn("bo@example.org", "secret");

				Assert.Equal("PROJECTS_GALLERY_SCREEN", CloudStart.State);
				Assert.True((bool)CloudStart.Get(CloudStart.Instance("ui.screens.LoginScreen"), "Minimized"));
				Assert.Equal(new[] { "bo@example.org" }, start.Cloud.Store.SessionEmails());

				start.StartViewer();

				Assert.Equal("PROJECTS_GALLERY_SCREEN", CloudStart.State);
				Assert.Equal("bo@example.org", vim.UserInfo.CurrentUser.EMail);
			}
		}

		[Fact]
		public void AWrongPasswordLeavesTheLoginScreenWithItsError()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer();

				LogIn("bo@example.org", "wrong");

				var screen = CloudStart.Instance("ui.screens.LoginScreen");
				Assert.Equal("MODAL_SCREEN", CloudStart.State);
				Assert.False((bool)CloudStart.Get(screen, "Minimized"));
				Assert.Equal(aux.UserText.loginInformationHasExpired, ((Element)CloudStart.Get(screen, "errorMessage")).Title);
				Assert.Empty(start.Cloud.Store.SessionEmails());
			}
		}
	}
}
