using System.Linq;
using iGUI;
using ui.common;
using Xunit;

namespace Program.Tests.Cloud
{
	// The proxy: the login screen's server settings open the proxy dialog; a proxy set there is applied to the
	// web requests and checked against the cloud through it. The viewer names the cloud by a name only the proxy
	// knows (Mono sends requests for 127.0.0.1 past any proxy), so without the proxy the cloud cannot be reached.
	[Collection("PlayerLoop")]
	public class ProxyTests
	{
		static GUIProxySettings OpenProxyDialog(string host, int port)
		{
			var login = CloudStart.Instance("ui.screens.LoginScreen");
			CloudStart.ClickAt((iGUIElement)CloudStart.Get(login, "serverSettingsButton"));
			var serverSettings = (ui.screens.login.ServerSettingsView)CloudStart.Get(login, "serverSettings");
			Assert.True(serverSettings.Visible);
			CloudStart.ClickAt(serverSettings.proxyButton);
			var dialog = UnityEngine.Object.FindObjectOfType<GUIProxySettings>();
			Assert.True(((iGUIContainer)CloudStart.Get(dialog, "container")).enabled);
			CloudStart.ClickAt((iGUIElement)CloudStart.Get(dialog, "useProxySettingsButton"));
			CloudStart.Type(((ProfileTextField)CloudStart.Get(dialog, "proxyAddress")).text, host);
			CloudStart.Type(((ProfileTextField)CloudStart.Get(dialog, "port")).text, port.ToString());
			CloudStart.ClickAt((iGUIElement)CloudStart.Get(dialog, "okButton"));
			return dialog;
		}

		static void RunUntil(System.Func<bool> done)
		{
			for (int i = 0; i < 100 && !done(); i++)
			{
				System.Threading.Thread.Sleep(20);
				UnityEngine.PlayerLoopHost.Run(1);
			}
		}

		// The proxy checked is kept (in the global config: here a folder of the test's own): the next start applies it
		// and logs in through it.
		[Fact]
		public void AProxySetInItsDialogIsAppliedCheckedAndKeptForTheNextStart()
		{
			ServerSettingsTests.WithOwnConfigFolder(() =>
			{
				using (var start = new CloudStart())
				using (var proxy = new LocalProxy())
				{
					start.StartViewer(serverUrl: "http://cloud.test:" + start.Cloud.Settings.Port);
					Assert.False(amazon.lib.Web.IsConnected());

					var dialog = OpenProxyDialog("127.0.0.1", proxy.Port);
					var container = (iGUIContainer)CloudStart.Get(dialog, "container");
					RunUntil(() => !container.enabled);

					Assert.False(container.enabled);
					Assert.True(amazon.lib.Web.ProxySettings.IsOn);
					Assert.Equal(proxy.Port, amazon.lib.Web.ProxySettings.port);
					lock (proxy.Requests)
						Assert.Contains("http://cloud.test:" + start.Cloud.Settings.Port + "/", proxy.Requests);
					Assert.True(amazon.lib.Web.LastConnected);

					start.StartViewer(serverUrl: "http://cloud.test:" + start.Cloud.Settings.Port);
					Assert.True(amazon.lib.Web.ProxySettings.IsOn);
					CloudStart.LogIn("bo@example.org", "secret");
					Assert.Equal(new[] { "bo@example.org" }, start.Cloud.Store.SessionEmails());
				}
			});
		}

		// With the proxy on, an address whose server the proxy cannot reach is answered by the proxy (502 Bad Gateway),
		// not by a cloud: the server settings refuse it.
		[Fact]
		public void AnAddressOnlyTheProxyAnswersForIsRefused()
		{
			ServerSettingsTests.WithOwnConfigFolder(() =>
			{
				using (var start = new CloudStart())
				using (var proxy = new LocalProxy())
				{
					var cloud = "http://cloud.test:" + start.Cloud.Settings.Port;
					start.StartViewer(serverUrl: cloud);
					var container = (iGUIContainer)CloudStart.Get(OpenProxyDialog("127.0.0.1", proxy.Port), "container");
					RunUntil(() => !container.enabled);
					var wrong = "http://other.test:1";

					var view = ServerSettingsTests.Apply(wrong);

					lock (proxy.Requests)
						Assert.Contains(wrong + "/", proxy.Requests);
					Assert.True(view.Visible);
					Assert.Equal(string.Format(aux.UserText.WrongCloudServer, wrong), ((Element)CloudStart.Get(view, "errorMessage")).Title);
					Assert.Equal(cloud, amazon.lib.Web.ServerUrl);
				}
			});
		}

		// A proxy nobody answers at: the check fails and the dialog stays open with its error.
		[Fact]
		public void AProxyThatDoesNotAnswerKeepsTheDialogWithItsError()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer(serverUrl: "http://cloud.test:" + start.Cloud.Settings.Port);

				var dialog = OpenProxyDialog("127.0.0.1", CloudStart.FreePort());
				var errorMessage = (Element)CloudStart.Get(dialog, "errorMessage");
				RunUntil(() => errorMessage.enabled);

				Assert.True(errorMessage.enabled);
				Assert.True(((iGUIContainer)CloudStart.Get(dialog, "container")).enabled);
			}
		}
	}
}
