using UnityEngine;
using Xunit;
using static Program.Tests.Settings.ViewerHost;

namespace Program.Tests.Settings
{
	// The visual effects (job 32): the HDR, SSAO and tone mapping buttons of the settings window switch the effects
	// on the scene camera, and the next start switches them as they were left.
	[Collection("PlayerLoop")]
	public class EffectsTests
	{
		static void Click(string button)
		{
			var controller = Find<ui.screens.SettingsWindow>().transform.Find("settingsContainer/" + button).GetComponent<iGUIToggleButtonController>();
			controller.area.clickCallback(controller.area);
		}

		static bool[] Effects()
		{
			var camera = Find<EffectsService>();
			return new[] { camera.GetComponent<Camera>().hdr, camera.GetComponent<SSAOEffect>().enabled, camera.GetComponent<ToneMapping>().enabled };
		}

		[Fact]
		public void TheEffectButtonsSwitchTheSceneCameraEffectsAndAreKept()
		{
			var data = NewDataFolder();
			Start(data);
			var before = Effects();
			var settings = SettingsService.Instance.CurrentSettings;
			Assert.Equal(new[] { settings.HDR, settings.SSAO, settings.ToneMapping }, before);

			Click("hdr");
			Click("ssao");
			Click("toneMapping");
			PlayerLoopHost.Run(1);

			var after = Effects();
			Assert.Equal(new[] { !before[0], !before[1], !before[2] }, after);
			Assert.Equal(after[0], Find<EffectsService>().GetComponent<AntialiasingAsPostEffect>().enabled);
			Assert.Equal(after[0] ? 1 : 0, Find<ui.screens.SettingsWindow>().transform.Find("settingsContainer/hdr").GetComponent<iGUIToggleButtonController>().CurrentState);
			Quit();

			Start(data);
			Assert.Equal(after, Effects());
			Quit();
		}
	}
}
