/*
 * One selectable dropdown entry: a click on its toggle button hands the item to its assigned
 * iGUIListManager, and Select and UnSelect drive the toggle's visual state.
 */
using UnityEngine;
using iGUI;
using ui.common;

namespace DropDownList
{
    [RequireComponent(typeof(iGUIToggleButtonExtented))]
    public class iGUIListItem : MonoBehaviour
    {
        public string Id { get; private set; }
        iGUIToggleButtonExtented button;

        public iGUIListManager controller;

        void Awake()
        {
            button = GetComponent<iGUIToggleButtonExtented>();

            // Awake must run before Initialize, Select or UnSelect, since they all use button.
            button.clickCallback += clickCallBack;
        }

        public void Initialize(string _id, int index)
        {
            Id = _id;

            // Index is zero-padded to three digits, e.g. index 7 with Id "Red" names the object
            // "007.Red".
            gameObject.name = string.Format("{0:000}.{1}", index, Id);

            button.label.text = Id;
        }

        public void Select()
        {
            // State 1 shows the toggle as selected; UnSelect sets state 0.
            button.CurrentState = 1;
        }
        public void UnSelect()
        {
            button.CurrentState = 0;
        }

        public void Action()
        {
            // Items without a controller ignore clicks.
            if (controller == null)
                return;

            controller.ProcessItem(this);
        }

        private void clickCallBack(iGUIElement caller)
        {
            Action();
        }
    }
}
