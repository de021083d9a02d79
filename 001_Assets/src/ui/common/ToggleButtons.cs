/*
 * Holds two toggle buttons. ToggleButton adds on and off helpers over MultistateButton's integer
 * CurrentState. ToggleButton2 keeps a bool and shows one of two views for it, raising
 * CurrentStateChanged only when the value actually changes. Its clickCallback only forwards
 * clicks, so the listener decides whether the state changes.
 */
using System;
using UnityEngine;
using iGUI;

namespace ui.common
{
	public partial class ToggleButton : MultistateButton
	{
		public void On() {
			CurrentState = 1;
		}
		
		public void Off() {
			CurrentState = 0;
		}
		
		public void Toggle() {
			if (IsOn) {
				Off();
			} else {
				On();
			}
		}
		
		/// <summary>
		/// Any state other than 1, such as 2 or 3 of a multistate button, counts as off, so Toggle
		/// from such a state turns the button on.
		/// </summary>
		public bool IsOn {
			get {
				return CurrentState == 1;
			} 
		}
		
		public bool IsOff {
			get {
				return !IsOn;
			}
		}
	}

	[RequireComponent(typeof(iGUIElement))]
	public partial class ToggleButton2 : MonoBehaviour
	{

		public event Action clickCallback;
		public event Action<int> CurrentStateChanged;

		[SerializeField]
		private iGUIElement container;
		[SerializeField]
		private Element clickerOn;
		[SerializeField]
		private Element clickerOff;
		[SerializeField]
		private iGUIElement viewOn;
		[SerializeField]
		private iGUIElement viewOff;

		[SerializeField]
		private bool _state;

		void Awake() {
			if (container == null) {
				container = GetComponent<iGUIElement>();
			}
			clickerOn.clickCallback += OnClick;
			// When one element serves both clickers, subscribing it twice would raise
			// clickCallback twice for each click.
			if (clickerOn != clickerOff) {
				clickerOff.clickCallback += OnClick;
			}
		}
		void OnClick() {
			if (clickCallback != null)
				clickCallback();
		}

		/// <summary>
		/// Unity calls OnValidate in the editor when the serialized _state changes, keeping the two
		/// views in step with it; at runtime SetState does this.
		/// </summary>
		void OnValidate() {
			viewOn.setEnabled(_state);
			viewOff.setEnabled(!_state);
		}

		public void SetEnabled(bool enab) {
			container.setEnabled(enab);
		}

		public bool IsEnabled() {
			return container.enabled;
		}

		public void Toggle() {
			SetState(!_state);
		}

		public void SetState(bool on) {
			// Setting the current state again does nothing and raises no event.
			if (_state != on) {
				_state = on;
				viewOn.setEnabled(on);
				viewOff.setEnabled(!on);
				if (CurrentStateChanged != null)
					CurrentStateChanged(CurrentState);
			}
		}

		public int CurrentState {
			get {
				return _state ? 1 : 0;
			}
			set {
				SetState(value == 1);
			}
		}

		public void On() {
			SetState(true);
		}

		public void Off() {
			SetState(false);
		}

		public bool IsOn {
			get {
				return _state;
			}
		}

		public bool IsOff {
			get {
				return !_state;
			}
		}
	}
}
