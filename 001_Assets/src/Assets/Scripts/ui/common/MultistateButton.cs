/*
 * An element holding an integer state. CurrentState raises CurrentStateChanged only when the value
 * actually changes, while CurrentStateSilent stores any value without notifying.
 */
using System;
using UnityEngine;
using iGUI;

namespace ui.common
{
    [ExecuteInEditMode]
    public partial class MultistateButton : Element 
    {
        public event Action<int> CurrentStateChanged;
        [SerializeField]
        private int _currentState;

        public int CurrentState
        {
            get 
            {
                return _currentState;
            }

            set 
            {
                if (_currentState == value)
                {
                    return;
                }

                CurrentStateSilent = value;
                if (CurrentStateChanged != null)
                {
                    CurrentStateChanged(_currentState);
                }
            }
        }

        /// <summary>
        /// Write-only and unchecked, so callers can set the state without waking listeners such as
        /// a style controller.
        /// </summary>
        public int CurrentStateSilent
        {
            set
            {
                _currentState = value;
            }
        }

        /// <summary>
        /// Drops every subscriber at once.
        /// </summary>
        protected void ResetCurrentStateChanged()
        {
            CurrentStateChanged = null;
        }
    }
}
