using System.Linq;
using ui.common;
using ui.text;
using Xunit;

namespace Program.Tests.Cloud
{
	// Sign in and sign out through the viewer's start against the cloud stand-in: the login screen's fields and
	// button (or Return in its password) as a user uses them.
	[Collection("PlayerLoop")]
	public class SignInTests
	{
		[Fact]
		public void AnAccountLogsInAtTheLoginScreenAndTheNextStartRestoresItsSession()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer();
				Assert.Equal("MODAL_SCREEN", CloudStart.State);

				// the e-mail and the password typed, Return in the password signs in
				var screen = CloudStart.Instance("ui.screens.LoginScreen");
				CloudStart.Type((TextControl)CloudStart.Get(screen, "login"), "bo@example.org");
				CloudStart.Type((TextControl)CloudStart.Get(screen, "password"), "secret");
				CloudStart.Press(UnityEngine.KeyCode.Return);
				Assert.True(Program.Tests.Service.ServiceLinkTests.RunUntil(() => CloudStart.State == "PROJECTS_GALLERY_SCREEN", 5000));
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

				CloudStart.LogIn("bo@example.org", "wrong");

				var screen = CloudStart.Instance("ui.screens.LoginScreen");
				Assert.Equal("MODAL_SCREEN", CloudStart.State);
				Assert.False((bool)CloudStart.Get(screen, "Minimized"));
				Assert.Contains("Login or password incorrect", ((Element)CloudStart.Get(screen, "errorMessage")).Title);
				Assert.Empty(start.Cloud.Store.SessionEmails());
			}
		}

		// No cloud at the server address: the login says the connection failed.
		[Fact]
		public void WithNoCloudTheLoginScreenSaysTheConnectionFailed()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer(serverUrl: "http://127.0.0.1:" + CloudStart.FreePort());

				CloudStart.LogIn("bo@example.org", "secret");

				Assert.Equal("MODAL_SCREEN", CloudStart.State);
				Assert.Contains("Internet connection failure", ((Element)CloudStart.Get(CloudStart.Instance("ui.screens.LoginScreen"), "errorMessage")).Title);
			}
		}
	
		// The account toolbar's menu: its logout item ends the session (the cloud closes it) and shows the login screen.
		[Fact]
		public void TheAccountMenuLogsOut()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				Assert.Equal("PROJECTS_GALLERY_SCREEN", CloudStart.State);

				ProfileTests.AccountMenu(AccountToolbarItemsEnum.ItemLogout);

				Assert.Equal("MODAL_SCREEN", CloudStart.State);
				Assert.False((bool)CloudStart.Get(CloudStart.Instance("ui.screens.LoginScreen"), "Minimized"));
				Assert.Null(vim.UserInfo.CurrentUser);
				Assert.Empty(start.Cloud.Store.SessionEmails());
			}
		}
	}
}
