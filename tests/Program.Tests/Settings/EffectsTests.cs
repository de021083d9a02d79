using UnityEngine;
using Xunit;
using static Program.Tests.Settings.ViewerHost;

namespace Program.Tests.Settings
{
	// The visual effects: the HDR, SSAO and tone mapping buttons of the settings window (opened by the top
	// toolbar's preferences), clicked with the mouse, switch the effects on the scene camera, and the next start switches
	// them as they were left.
	[Collection("PlayerLoop")]
	public class EffectsTests
	{
		static void Click(string button)
		{
			var controller = Find<ui.screens.SettingsWindow>().transform.Find("settingsContainer/" + button).GetComponent<iGUIToggleButtonController>();
			Program.Tests.Cloud.CloudStart.ClickAt(controller.area);
		}

		static bool[] Effects()
		{
			var camera = Find<EffectsService>();
			return new[] { camera.GetComponent<Camera>().hdr, camera.GetComponent<SSAOEffect>().enabled, camera.GetComponent<ToneMapping>().enabled };
		}

		[Fact]
		public void TheEffectButtonsSwitchTheSceneCameraEffectsAndAreKept()
		{
			using (var start = new Program.Tests.Cloud.CloudStart())
			{
				start.StartViewer();
				Program.Tests.Cloud.CloudStart.LogIn("bo@example.org", "secret");	// signed in (the login screen takes the clicks before)
				var before = Effects();
				var settings = SettingsService.Instance.CurrentSettings;
				Assert.Equal(new[] { settings.HDR, settings.SSAO, settings.ToneMapping }, before);
				Program.Tests.Cloud.CloudStart.ClickAt(Get<ui.common.ToggleButton>(Find<SuperTopToolbar>(), "preferences"));
				PlayerLoopHost.Run(30);	// the window's opening animation

				Click("hdr");
				Click("ssao");
				Click("toneMapping");
				PlayerLoopHost.Run(1);

				var after = Effects();
				Assert.Equal(new[] { !before[0], !before[1], !before[2] }, after);
				Assert.Equal(after[0], Find<EffectsService>().GetComponent<AntialiasingAsPostEffect>().enabled);
				Assert.Equal(after[0] ? 1 : 0, Find<ui.screens.SettingsWindow>().transform.Find("settingsContainer/hdr").GetComponent<iGUIToggleButtonController>().CurrentState);

				start.StartViewer();	// the next start (the session kept)
				Assert.Equal(after, Effects());
			}
		}
	}
}
