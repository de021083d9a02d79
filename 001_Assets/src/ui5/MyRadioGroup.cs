/*
 * Makes a list of Toggle5 controls behave as a radio group. Clicking a ButtonToggle5 selects it,
 * turns the previous toggle off and raises OnSelectedChanged with its index. On Awake, the first
 * toggle that is already on becomes the selection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ui5
{

    public class MyRadioGroup : MonoBehaviour
    {

        /// <summary> Raised with the index of the newly selected toggle </summary>
        public event Action<int> OnSelectedChanged;

        [SerializeField] private List<Toggle5> toggles;
        private Toggle5 selected;


        public MyRadioGroup() { }

        private void Awake()
        {
            for (int toggleIndx = 0; toggleIndx < toggles.Count; ++toggleIndx)
            {
                // A copy made per iteration, so each click handler keeps its own index rather than
                // the loop's final value.
                var indx = toggleIndx;
                var btn = toggles[toggleIndx] as ButtonToggle5;
                if (btn != null)
                {
                    btn.clickCallback += () => HandleClickCallback(indx);
                }
            }
            for (int i = 0; i < toggles.Count; i++) if (toggles[i].IsOn) { Select(i); break; }
        }

        public void Select(int toggleIndx)
        {
            // Indexes past the end are ignored. Reselecting the current toggle changes nothing and
            // raises no event.
            if (toggleIndx >= toggles.Count) { return; }
            var radio = toggles[toggleIndx];
            if (radio != selected)
            {
                if (selected != null) { selected.SetState(false); }
                radio.SetState(true);
                selected = radio;
                if (OnSelectedChanged != null) { OnSelectedChanged(toggleIndx); }
            }
        }

        /// <summary>
        /// Returns -1 when nothing is selected.
        /// </summary>
        public int GetSelected() { return selected == null ? -1 : toggles.IndexOf(selected);  }

        private void HandleClickCallback(int indx)
        {
            Select(indx);
        }
    }

}
