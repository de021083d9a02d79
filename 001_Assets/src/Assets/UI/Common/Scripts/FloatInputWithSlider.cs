/*
 * Binds a float value to a text input and an unfolding slider. The ToggleButton on the same object
 * shows 1 while the slider is unfolded and 0 while it is folded. Typed text is checked as it is
 * entered and parsed into Value, and the slider's events are forwarded as this component's own.
 * Setting Value raises OnValueWasChandged and ValueSilent does not; both rewrite the input text
 * while the toggle is visible.
 */
using System;
using ui.common;
using iGUI;
using UnityEngine;

namespace ui.text
{
	[RequireComponent(typeof(ToggleButton))]
	public class FloatInputWithSlider : MonoBehaviour
	{
		[SerializeField]
		private UnfoldingSlider sliderControl;
		
		[SerializeField]
		private TextControl inputControl;
		
		private ToggleButton inputStateControl;
		
		public System.IFormatProvider FormatProvider
		{
			get
			{
				return inputControl.FormatProvider;
			}
			set
			{
				inputControl.FormatProvider = value;
			}
		}
		
		public event Action<bool> OnIsUnfoldedWasChandged;
		
		public event Action<float> OnValueModifierWasChandged;
		
		public Action<float> OnValueWasChandged;
		
		protected virtual void Awake()
		{
			inputStateControl = GetComponent<ToggleButton>();
			inputControl.ShouldChangeValue += (string from, string to) => 
			{
				// Refuses any edit that would leave text that is neither empty nor a float. For
				// example, "15" and "" pass, while "15x" is refused.
				var value = 0f;
				return String.IsNullOrEmpty(to) || Single.TryParse(to, out value);
			};
			inputControl.valueChangeCallback += (TextControl e) => 
			{
				var val = 0f;
				// Empty text sets Value to 0, and unparseable text leaves Value as it was.
				if (!String.IsNullOrEmpty(inputControl.Value) && !Single.TryParse(inputControl.Value, out val))
				{
					return;
				}
				Value = val;
			};
			sliderControl.OnIsUnfoldedWasChandged += FierOnIsUnfoldedWasChandged;
			sliderControl.OnValueModifierWasChandged += FierOnValueModifierWasChandged;
			sliderControl.OnIsUnfoldedWasChandged += (unfolded) => 
			{
				inputStateControl.CurrentState = unfolded ? 1 : 0;
			};
			inputStateControl.enableCallback += (e) => 
			{
				Refresh();
			};
		}
		
		protected virtual void Start()
		{
			Refresh();
		}
		
		private void Refresh()
		{
			// Skipped while hidden; the enableCallback set in Awake refreshes again once the
			// toggle is enabled.
			if (!iGUIHelper.IsVisible(inputStateControl))
			{
				return;
			}
			inputControl.ValueSilent = Value.ToString();
			inputStateControl.CurrentState = sliderControl.IsUnfolded ? 1 : 0;
		}
		
		private float _value;
		
		public bool Passive
		{
			set
			{
				inputControl.Passive = value;
				sliderControl.Passive = value;
				inputStateControl.Passive = value;
			}
		}
		
		public bool Blocked
		{
			set
			{
				inputControl.Blocked = value;
				inputStateControl.Blocked = value;
				sliderControl.Blocked = value;
			}
		}
		
		private void FierOnIsUnfoldedWasChandged(bool value)
		{
			if (OnIsUnfoldedWasChandged != null)
			{
				OnIsUnfoldedWasChandged(value);
			}
		}
		
		private void FierOnValueModifierWasChandged(float value)
		{
			if (OnValueModifierWasChandged != null)
			{
				OnValueModifierWasChandged(value);
			}
		}
		
		public float Value
		{
			get
			{
				return _value;
			}
			set
			{
				SetValue(value, false);
			}
		}
		
		public float ValueSilent
		{
			get
			{
				return _value;
			}
			set
			{
				SetValue(value, true);
			}
		}
		
		private void SetValue(float value, bool silent)
		{
			// A value approximately equal to the current one is ignored completely, so neither the
			// input text nor listeners are updated.
			if (Mathf.Approximately(_value, value))
			{
				return;
			}
			_value = value;
			Refresh();
			if (!silent && OnValueWasChandged != null)
			{
				OnValueWasChandged(_value);
			}
		}
	}
}
