/*
 * Checks an image animation on the loop's clock of 0.05 s a frame. Six frames after Play (0.3 s),
 * the second of four textures is shown, which fits each texture holding a quarter of the 1 s
 * interval. At 1.8 s, past one interval, it is still animating, so it loops; Stop hides the image
 * and keeps the texture it had.
 */
using System.Reflection;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Program.Tests.Controls
{
	// ui5.RawImageAnimation (001): Play shows its textures one after another over its interval through iTween's
	// ValueTo, looping until Stop hides the image.
	[Collection("PlayerLoop")]
	public class RawImageAnimationTests
	{
		[Fact]
		public void PlayStepsThroughTheTexturesAndLoopsUntilStopped()
		{
			PlayerLoopHost.Reset();
			PlayerLoopHost.FixedDeltaTime = 0.05f;
			var go = new GameObject("slides");
			// Kept inactive until the private textures and interval are set by reflection, so the
			// component is enabled with them already in place.
			go.SetActive(false);
			var image = go.AddComponent<RawImage>();
			var animation = go.AddComponent<RawImageAnimation>();
			var textures = new[] { new Texture2D(2, 2), new Texture2D(2, 2), new Texture2D(2, 2), new Texture2D(2, 2) };
			var flags = BindingFlags.Instance | BindingFlags.NonPublic;
			typeof(RawImageAnimation).GetField("textures", flags).SetValue(animation, textures);
			typeof(RawImageAnimation).GetField("animationInterval", flags).SetValue(animation, 1f);
			go.SetActive(true);

			animation.Play();
			PlayerLoopHost.Run(6);
			Assert.True(image.enabled);
			Assert.Same(textures[1], image.texture);
			Assert.True(animation.IsInTheProcessOfAnimation);

			PlayerLoopHost.Run(30);
			Assert.True(animation.IsInTheProcessOfAnimation);

			animation.Stop();
			var shown = image.texture;
			PlayerLoopHost.Run(10);
			Assert.False(image.enabled);
			Assert.False(animation.IsInTheProcessOfAnimation);
			Assert.Same(shown, image.texture);
		}
	}
}
