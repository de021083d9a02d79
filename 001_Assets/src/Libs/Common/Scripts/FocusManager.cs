/*
 * Tracks which TextControl has keyboard focus and mirrors it into an integer hot-control id,
 * raising a change event for each. Setting FocusedControl first sets HotControl to the control's
 * Id, or 0 when focus is cleared, and only then fires OnFocusedControlChanged. Listeners of either
 * event therefore see both values already updated.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using ui.text;

namespace ui.common
{
    public sealed class FocusManager : MonoBehaviour
    {
        private TextControl _focusedControl = null;
        public TextControl FocusedControl
        {
            get
            {
                return _focusedControl;
            }
            set
            {
                // Re-assigning the control that already has focus does nothing and raises no
                // event.
                if (_focusedControl == value)
                    return;
                TextControl oldControl = _focusedControl;
                _focusedControl = value;
                HotControl = _focusedControl != null ? _focusedControl.Id : 0;
                if (OnFocusedControlChanged != null)
                    OnFocusedControlChanged(oldControl, _focusedControl);
            }
        }

        public bool IsInputFieldFocused()
        {
            // A focused read-only control does not count as a focused input field.
            return FocusedControl != null && !FocusedControl.readOnly;
        }

        private void Start()
        {
            // Lets the event system ask whether an editable text control currently holds focus.
            EventSystem.IsExternalInputFieldFocusedCallback += IsInputFieldFocused;
        }

        public int KeyboardControl
        {
            get
            {
                return FocusedControl != null ? FocusedControl.Id : 0;
            }
        }

        /// <summary>
        /// Starts at -1, which differs from the 0 used for no focus, so a first assignment of 0
        /// still counts as a change.
        /// </summary>
        private int _hotControl = -1;
        public int HotControl
        {
            get
            {
                return _hotControl;
            }
            set
            {
                if (_hotControl == value)
                    return;
                int oldHotControl = _hotControl;
                _hotControl = value;
                if (HotControlChanged != null)
                    HotControlChanged(oldHotControl, _hotControl);
            }
        }

        public event Action<TextControl, TextControl> OnFocusedControlChanged;
        public event Action<int, int> HotControlChanged;
    }
}
