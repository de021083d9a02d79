using Xunit;
using static Program.Tests.Settings.ViewerHost;

namespace Program.Tests.Settings
{
	// VR: the scene's VRManager wakes at the start; no headset is attached here (the SteamVR stand-in has
	// none, the Oculus device is none), so VR stays off and the top toolbar keeps its VR-less buttons.
	[Collection("PlayerLoop")]
	public class VrTests
	{
		[Fact]
		public void WithNoHeadsetTheStartLeavesVrOff()
		{
			Start(NewDataFolder());

			Assert.NotNull(Find<VRManager>());
			Assert.False(VRManager.VRActive);
			Assert.True(Get<ui.common.ToggleButton>(Find<SuperTopToolbar>(), "mode2d").enabled);
			Quit();
		}
	}
}
