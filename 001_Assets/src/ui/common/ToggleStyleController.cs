/*
 * Toggle-aware style controller that keeps two style data sets and exposes the one that matches
 * the toggle button's state: state 0 uses the base set and any other state uses the second. Start
 * syncs the stored state from the button and subscribes to state changes so the style refreshes.
 */
using UnityEngine;
using iGUI;

namespace ui.common
{
	[ExecuteInEditMode]
	public class ToggleStyleController : StyleController
	{
		[SerializeField] protected StyleData _styleData1;
		[SerializeField] protected int currentState;

		ToggleButton Button { get { return InteractiveArea as ToggleButton; } }

		protected override void Start() {
			base.Start();
			if (Button != null) 
			if (currentState != Button.CurrentState) {
				currentState = Button.CurrentState;
				RefreshStyle();
			}
			if (Button != null)
				Button.CurrentStateChanged += (state) => {currentState = state; RefreshStyle();};
		}

		public override StyleData styleData {
			get {
				return currentState == 0 ? _styleData : _styleData1;
			}
		}

		public override void UpdateColors(ColorSet background, ColorSet text)
		{
			// The second set gets the same colours that base.UpdateColors is passed.
			_styleData1.normal.background = background.normalColor;
			_styleData1.hover.background = background.hoverColor;
			_styleData1.passive.background = background.passiveColor;

			_styleData1.normal.text = text.normalColor;
			_styleData1.hover.text = text.hoverColor;
			_styleData1.passive.text = text.passiveColor;
			base.UpdateColors(background, text);
		}

		protected override void OnValidate()
		{
			if (_styleData1 == null)
			{
				// Created here so style lookups for a nonzero state never hit null after inspector
				// edits.
				_styleData1 = new StyleController.StyleData();
			}
			base.OnValidate();
			if (Button != null) { 
				Button.CurrentState = currentState;
			}
		}

		public void SetTitle(string title)
		{
			_styleData.title = title;
			_styleData1.title = title;
		}
	}
}
