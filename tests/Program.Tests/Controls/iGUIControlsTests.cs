/*
 * Builds an iGUIRoot with child elements, then queues mouse events in the host and runs a frame so
 * the root's OnGUI hands each event to the element under the point. Press is one MouseDown plus
 * one frame, and every assert reads the element's state right after it.
 */
using iGUI;
using UnityEngine;
using Xunit;

namespace Program.Tests.Controls
{
	// iGUI-based controls of 001 doing their job when the host's mouse event reaches their element through
	// iGUIRoot.OnGUI on the player loop.
	[Collection("PlayerLoop")]
	public class iGUIControlsTests
	{
		/// <summary>
		/// Counts act calls so a test can tell whether a state's action ran.
		/// </summary>
		class CountingAction : iGUIAction
		{
			public int acts;
			public override void act(iGUIElement caller) { acts++; }
		}

		static T Add<T>(iGUIRoot root, string name, Rect positionAndSize) where T : iGUIElement
		{
			var go = new GameObject(name);
			// Parented under the root before the element is added, so it is the root's child from
			// its first frame.
			go.transform.SetParent(root.transform);
			var element = go.AddComponent<T>();
			element.positionAndSize = positionAndSize;
			return element;
		}

		static void Press(float x, float y)
		{
			PlayerLoopHost.QueueEvent(new Event { type = EventType.MouseDown, mousePosition = new Vector2(x, y) });
			PlayerLoopHost.Run(1);
		}

		// iGUIToggleButton (001): a click moves to the next of its states, showing its text and running its action.
		[Fact]
		public void ToggleButtonClickMovesToTheNextStateAndRunsItsAction()
		{
			PlayerLoopHost.Reset();
			var root = new GameObject("root").AddComponent<iGUIRoot>();
			var button = Add<iGUIToggleButton>(root, "toggle", new Rect(100f, 50f, 120f, 30f));
			var hideAction = button.gameObject.AddComponent<CountingAction>();
			button.toggleStates = new[]
			{
				new iGUIToggleButton.ToggleState { text = "Show" },
				new iGUIToggleButton.ToggleState { text = "Hide", onClick = hideAction },
			};
			PlayerLoopHost.Run(1);
			Assert.Equal("Show", button.label.text);

			// The point (10, 10) lies outside the button's rect, x 100 to 220 and y 50 to 80, so
			// nothing changes.
			Press(10f, 10f);
			Assert.Equal("Show", button.label.text);

			Press(150f, 60f);
			Assert.Equal("Hide", button.label.text);
			// The click ran the action of the state it moved into, Hide.
			Assert.Equal(1, hideAction.acts);

			Press(150f, 60f);
			Assert.Equal("Show", button.label.text);
			// Back at Show, which has no action, so the count stays at 1.
			Assert.Equal(1, hideAction.acts);
		}

		// iGUIActionSliderValueChanged (001): dragging a slider sizes the bar to the value's share, never under 30 px.
		[Fact]
		public void SliderValueChangeSizesTheBarToItsShareWithA30PixelMinimum()
		{
			PlayerLoopHost.Reset();
			var root = new GameObject("root").AddComponent<iGUIRoot>();
			var slider = Add<iGUIFloatHorizontalSlider>(root, "slider", new Rect(0f, 100f, 200f, 20f));
			var bar = Add<iGUIPanel>(root, "bar", new Rect(0f, 200f, 1f, 20f));
			slider.onValueChange = new iGUIAction[] { bar.gameObject.AddComponent<iGUIActionSliderValueChanged>() };
			PlayerLoopHost.Run(1);

			Press(150f, 110f);
			// Pressed at x 150 of a slider 200 wide starting at 0: 150 / 200 = 0.75.
			Assert.Equal(0.75f, slider.value, 3);
			// The bar's width is the value's share of the screen width, not of the slider's width.
			Assert.Equal(0.75f * Screen.width, bar.rect.width, 1);

			Press(2f, 110f);
			// At x 2 the value is 0.01, which on a 1024-pixel screen would be about 10 px, so the
			// 30 px minimum applies.
			Assert.Equal(30f, bar.rect.width, 1);
		}

		// ScrollSyncronization (001): a scroll view shown with its reference and scrolled with it; wheeling it scrolls the reference.
		[Fact]
		public void SynchronizedScrollViewFollowsItsReferenceAndLeadsItWhenWheeled()
		{
			PlayerLoopHost.Reset();
			var root = new GameObject("root").AddComponent<iGUIRoot>();
			var reference = Add<iGUIScrollView>(root, "list", new Rect(0f, 100f, 400f, 300f));
			var header = Add<iGUIScrollView>(root, "numbers", new Rect(400f, 100f, 50f, 300f));
			// Kept inactive while the sync component gets its reference and delta, then activated
			// with them set.
			header.gameObject.SetActive(false);
			var sync = header.gameObject.AddComponent<ScrollSyncronization>();
			sync.reference = reference;
			sync.deltaHeight = 0f;
			header.gameObject.SetActive(true);
			reference.setAreaHeight(1000f);
			reference.setVerticalScrollPosition(200f);
			PlayerLoopHost.Run(2);
			Assert.Equal(200f, header.scrollPosition.y);

			// The wheel is at (420, 200), inside the header view, so the header leads and the
			// reference must follow it.
			PlayerLoopHost.QueueEvent(new Event { type = EventType.ScrollWheel, mousePosition = new Vector2(420f, 200f), delta = new Vector2(0f, 5f) });
			PlayerLoopHost.Run(2);
			Assert.True(header.scrollPosition.y > 200f);
			Assert.Equal(header.scrollPosition.y, reference.scrollPosition.y);

			reference.setEnabled(false);
			header.setEnabled(false);
			// Enabling the reference alone enables the header again.
			reference.setEnabled(true);
			Assert.True(header.enabled);
		}
	}
}
