/*
 * Runs ResolutionFixer at 0.05 s a frame and checks what each of its two polls does.
 */
using UnityEngine;
using Xunit;

namespace Program.Tests.Engine
{
	// ResolutionFixer (001) runs two coroutines on the loop's clock: every 0.3 s it enlarges a window smaller than
	// its minimum (1024x768), and every 0.25 s it announces a changed size with a ResolutionChange event.
	[Collection("PlayerLoop")]
	public class ResolutionFixerTests
	{
		[Fact]
		public void KeepsTheWindowAtItsMinimumAndAnnouncesANewSizeAtItsNextPoll()
		{
			PlayerLoopHost.Reset();
			PlayerLoopHost.FixedDeltaTime = 0.05f;
			Screen.SetResolution(800, 600, false);
			int changes = 0;
			Events.EventDelegate<ResolutionChange> onChange = e => changes++;
			Events.Subscribe(onChange);
			try
			{
				new GameObject("ResolutionFixer").AddComponent<ResolutionFixer>();
				// One step from 800x600 raises the window to 1024x768 and announces that size
				// once.
				PlayerLoopHost.Step();
				Assert.Equal(1024, Screen.width);
				Assert.Equal(768, Screen.height);
				Assert.Equal(1, changes);

				Screen.SetResolution(1600, 900, false);
				// Three frames (0.15 s) stay within the announce interval; the next four pass it.
				PlayerLoopHost.Run(3);
				Assert.Equal(1, changes);
				PlayerLoopHost.Run(4);
				Assert.Equal(2, changes);

				Screen.SetResolution(640, 900, false);
				// Twelve frames (0.6 s) span the enlarge poll, and only the width, which is under
				// its minimum, is raised.
				PlayerLoopHost.Run(12);
				Assert.Equal(1024, Screen.width);
				Assert.Equal(900, Screen.height);
			}
			finally { Events.Unsubscribe(onChange); }
		}
	}
}
