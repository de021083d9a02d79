/*
 * Turns a hold-and-drag gesture into a continuous rate. Pressing the button unfolds a vertical
 * slider and starts its drag, and the slider's offset becomes modifier. LateUpdate reports
 * modifier through OnValueModifierWasChandged on every frame it is non-zero. Releasing folds the
 * panel and resets the slider to 0, which stops the reports. The plus and minus indicators show
 * the sign, and chosen elements change layer while unfolded.
 */
using UnityEngine;

using System;

namespace ui.common {
	[RequireComponent(typeof(Area))]
	public class UnfoldingSlider : MonoBehaviour {

		[SerializeField]
		Element unfoldingButton;

		[SerializeField]
		ToggleButton plusIndicator;

		[SerializeField]
		ToggleButton minusIndicator;

		[SerializeField]
		Area sliderPanel;

		[SerializeField]
		VerticalSlider sliderControll;

		Area holder;

		[SerializeField]
		iGUI.iGUIElement[] decreseLayerElements;

		[NonSerialized]
		int[] decreseLayerElementsLayers;

		[SerializeField]
		iGUI.iGUIElement[] increaseLayerElements;

		[NonSerialized]
		int[] increaseLayerElementsLayers;
		
		public event Action<float> OnValueModifierWasChandged;
		public Action<bool> OnIsUnfoldedWasChandged;
		bool _isUnfolded;
		public Action<float, float> OnValueWasChandged;
		float _value;

		protected virtual void Awake() {
			holder = GetComponent<Area>();

			OnIsUnfoldedWasChandged += (unfolded)=>{
				sliderPanel.setEnabled(unfolded);
				// The reset comes before IsDragging because the IsDragging setter stores the
				// current value as the drag start, so each drag begins from 0. The reset also
				// updates modifier through OnValueWasChanged.
				sliderControll.Value = 0.0f;
                sliderControll.IsDragging = unfolded;
				Refresh();
            };

			unfoldingButton.clickCallback += ()=> IsUnfolded = true;
			unfoldingButton.onMouseUp += ()=> IsUnfolded = false;

			sliderControll.OnValueWasChanged += (from, to) => {
				plusIndicator.CurrentState = to > 0.0f ? 1 : 0;
				minusIndicator.CurrentState = to < 0.0f ? 1 : 0;
				modifier = to;
			};

			InitializeLayersElements();
		}

		float modifier;

		protected virtual void LateUpdate() {
			if(Mathf.Approximately(modifier, 0)) return;

			if(OnValueModifierWasChandged != null)
				OnValueModifierWasChandged(modifier);
		}

		void Refresh() {
			if(holder == null || ! iGUIHelper.IsVisible(holder)) return;

			sliderPanel.setEnabled(IsUnfolded);
			// ValueSilent writes to the slider without raising OnValueWasChanged, so the handler
			// set up in Awake does not run again.
			sliderControll.ValueSilent = modifier; //should be silent change

			RefreshLayersElements();
		}

		public bool Passive {
			set {
				holder.Passive = value;
				sliderPanel.Passive = value;
			}
		}

		public bool Blocked {
			set {
				holder.Blocked = value;
				sliderPanel.Blocked = value;
			}
		}

		#region Layer hacks

		/// <summary>
		/// The original layers are saved once, in Awake. RefreshLayersElements relies on these
		/// arrays matching the element arrays in length.
		/// </summary>
		void InitializeLayersElements() {
			decreseLayerElementsLayers = new int[decreseLayerElements.Length];
			for (int i = 0; i < decreseLayerElements.Length; i++) {
				decreseLayerElementsLayers[i] = decreseLayerElements[i].layer;
			}

			increaseLayerElementsLayers = new int[increaseLayerElements.Length];
			for (int i = 0; i < increaseLayerElements.Length; i++) {
				increaseLayerElementsLayers[i] = increaseLayerElements[i].layer;
			}
		}

		void RefreshLayersElements() {
			for (int i = 0; i< decreseLayerElements.Length; i++) { 
				// While unfolded, decrease elements go to layer 0 and increase elements go to
				// layer 9. When folded, each returns to its saved layer.
				var newLayer = IsUnfolded ? 0 : decreseLayerElementsLayers[i];
				decreseLayerElements[i].setLayer(newLayer);
			}
			
			for (int i = 0; i< increaseLayerElements.Length; i++) { 
				var newLayer = IsUnfolded ? 9 : increaseLayerElementsLayers[i];
				increaseLayerElements[i].setLayer(newLayer);
			}
		}

		#endregion

		public bool IsUnfolded {
			get { return _isUnfolded; }
			set {
				if(_isUnfolded == value)
					return;
				
				_isUnfolded = value;

				if(OnIsUnfoldedWasChandged != null)
					OnIsUnfoldedWasChandged(_isUnfolded);
			}
		}

		/// <summary>
		/// A value within Mathf.Approximately of the current one is ignored. Listeners receive both
		/// the old and the new value.
		/// </summary>
		public float Value {
			get { return _value; }
			set {
				if(Mathf.Approximately(_value, value))
					return;
				
				var from = _value;
				_value = value;

				if(OnValueWasChandged != null)
					OnValueWasChandged(from, _value);
			}
		}
	}
}//ns ui.common
