/*
 * Counts HighLight calls through a test highlighter and runs the animation at 0.05 s a frame with
 * a 1 s duration. At 12 frames (0.6 s) it is still on. After 26 frames (1.3 s) it is off with the
 * highlight restored and flashes no more, while a looping one is still on at 60 frames (3 s).
 */
using ui.common;
using UnityEngine;
using Xunit;

namespace Program.Tests.Engine
{
	// HighlighterAnimation (001) flashes its object's highlighter at frameRate from Update, and switches itself off,
	// restored, once its duration has passed (unless it loops).
	[Collection("PlayerLoop")]
	public class HighlighterAnimationTests
	{
		class CountingHighlighter : IHighlighter
		{
			public int flashes;
			/// <summary>
			/// Each HighLight call counts as one flash and sets the flag that Restore clears.
			/// </summary>
			public override void HighLight() { Hightlighted = true; flashes++; }
			public override void Restore() { Hightlighted = false; }
		}

		static HighlighterAnimation NewAnimation(out CountingHighlighter highlighter)
		{
			PlayerLoopHost.Reset();
			PlayerLoopHost.FixedDeltaTime = 0.05f;
			var go = new GameObject("marker");
			highlighter = go.AddComponent<CountingHighlighter>();
			var animation = go.AddComponent<HighlighterAnimation>();
			animation.duration = 1f;
			animation.frameRate = 4f;
			return animation;
		}

		[Fact]
		public void FlashesWhileActiveThenStopsRestoredAfterItsDuration()
		{
			var animation = NewAnimation(out var highlighter);
			Assert.False(animation.Active);
			animation.Active = true;
			PlayerLoopHost.Run(12);
			Assert.True(animation.Active);
			// The count is a range, not an exact number, so frame timing at the edges does not
			// break the test.
			Assert.InRange(highlighter.flashes, 1, 2);
			PlayerLoopHost.Run(14);
			Assert.False(animation.Active);
			Assert.False(highlighter.Hightlighted);
			int flashes = highlighter.flashes;
			PlayerLoopHost.Run(20);
			Assert.Equal(flashes, highlighter.flashes);
		}

		[Fact]
		public void LoopingAnimationKeepsFlashingPastItsDuration()
		{
			var animation = NewAnimation(out var highlighter);
			animation.loop = true;
			animation.Active = true;
			PlayerLoopHost.Run(60);
			Assert.True(animation.Active);
			Assert.InRange(highlighter.flashes, 5, 7);
		}
	}
}
