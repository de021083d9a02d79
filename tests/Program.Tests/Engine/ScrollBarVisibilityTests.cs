/*
 * Creates the bar's object with a RectTransform and an Image, adds ScrollBarVisibility, and checks
 * the bar and its image at a full size and at a partial size.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Program.Tests.Engine
{
	// ScrollBarVisibility (001) requires a Scrollbar and, each Update, shows it (and its graphic) only while the
	// content overflows the view, that is while the bar's size is under 1.
	[Collection("PlayerLoop")]
	public class ScrollBarVisibilityTests
	{
		[Fact]
		public void ScrollbarShowsOnlyWhileTheContentOverflows()
		{
			PlayerLoopHost.Reset();
			PlayerLoopHost.FixedDeltaTime = 0.02f;
			var go = new GameObject("Scrollbar Vertical", typeof(RectTransform), typeof(Image));
			go.AddComponent<ScrollBarVisibility>();
			// The test does not add this; the Scrollbar comes with ScrollBarVisibility, which
			// requires it.
			var bar = go.GetComponent<Scrollbar>();
			var handle = go.GetComponent<Image>();
			Assert.NotNull(bar);

			bar.size = 1f;
			// One step applies each size: 1 hides both, 0.4 shows both.
			PlayerLoopHost.Step();
			Assert.False(bar.enabled);
			Assert.False(handle.enabled);

			bar.size = 0.4f;
			PlayerLoopHost.Step();
			Assert.True(bar.enabled);
			Assert.True(handle.enabled);
		}
	}
}
