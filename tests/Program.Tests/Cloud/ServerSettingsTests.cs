using System;
using System.IO;
using ui.common;
using ui.screens.login;
using ui.text;
using Xunit;

namespace Program.Tests.Cloud
{
	// The server setting: the login screen's server settings take the cloud's address, check it, and the viewer's
	// web requests go there from then on (the address is kept in the global config: here a folder of the test's own).
	[Collection("PlayerLoop")]
	public class ServerSettingsTests
	{
		internal static ServerSettingsView Apply(string url, bool byReturn = false)
		{
			var login = CloudStart.Instance("ui.screens.LoginScreen");
			var view = (ServerSettingsView)CloudStart.Get(login, "serverSettings");
			if (!view.Visible)	// (left open after the proxy dialog: its box lies over the button)
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(login, "serverSettingsButton"));
			CloudStart.Type((TextControl)CloudStart.Get(view, "serverUrl"), url);
			if (byReturn)
				CloudStart.Press(UnityEngine.KeyCode.Return);
			else
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(view, "applyButton"));
			for (int i = 0; i < 150 && !((Element)CloudStart.Get(view, "applyButton")).enabled; i++)
			{
				System.Threading.Thread.Sleep(20);
				UnityEngine.PlayerLoopHost.Run(1);
			}
			return view;
		}

		internal static void WithOwnConfigFolder(Action test)
		{
			var folder = Path.Combine(Path.GetTempPath(), "config-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("JALRINEX_CONFIG_DIR", folder);
			try
			{
				test();
			}
			finally
			{
				vib.Utils.GlobalConfig.Set("server_url", null);
				vib.Utils.GlobalConfig.Set("sso_url", null);
				vib.Utils.GlobalConfig.SetProxySettings(new amazon.lib.ProxySetting());
				amazon.lib.Web.ProxySettings = null;
				Environment.SetEnvironmentVariable("JALRINEX_CONFIG_DIR", null);
			}
		}

		[Fact]
		public void AServerAddressAppliedInTheLoginScreenIsWhereTheViewerLogsIn()
		{
			WithOwnConfigFolder(() =>
			{
				using (var start = new CloudStart())
				{
					start.StartViewer(serverUrl: "http://127.0.0.1:" + CloudStart.FreePort());

					var view = Apply(start.Cloud.Url, true);	// Return in the address checks it

					Assert.False(view.Visible);
					Assert.Equal(start.Cloud.Url, amazon.lib.Web.ServerUrl);
					CloudStart.LogIn("bo@example.org", "secret");
					Assert.Equal(new[] { "bo@example.org" }, start.Cloud.Store.SessionEmails());
				}
			});
		}

		// An address where no server answers: the view stays with its error and the viewer's address does not change.
		[Fact]
		public void AnAddressWhereNoServerAnswersIsRefusedWithItsError()
		{
			WithOwnConfigFolder(() =>
			{
				using (var start = new CloudStart())
				{
					start.StartViewer();
					var wrong = "http://127.0.0.1:" + CloudStart.FreePort();

					var view = Apply(wrong);

					Assert.True(view.Visible);
					Assert.Equal(string.Format(aux.UserText.WrongCloudServer, wrong), ((Element)CloudStart.Get(view, "errorMessage")).Title);
					Assert.Equal(start.Cloud.Url, amazon.lib.Web.ServerUrl);
					// its close (the mouse at it) hides it, the kept address unchanged
					CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(view, "closeButton"));
					Assert.False(view.Visible);
					Assert.Equal(start.Cloud.Url, aux.Singleton<SettingsService>.Instance.CurrentSettings.ServerUrl);
					// opened again, its address field shows the kept address
					CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("ui.screens.LoginScreen"), "serverSettingsButton"));
					Assert.Equal(start.Cloud.Url, ((TextControl)CloudStart.Get(view, "serverUrl")).Value);
				}
			});
		}
	}
}
