/*
 * Runs a clear button for a text control: clicking empties the text and can refocus the field. The
 * button is shown only when there is text and, if UnfocusedIsInvisible is set, only while the
 * field has focus. Subscriptions follow the component's enabled state.
 */
using UnityEngine;

namespace ui.common
{
    using ui.text;

    [RequireComponent(typeof(Area))]
    public sealed class ResetTextControlAction : MonoBehaviour
    {
        [SerializeField]
        private TextControl textControl;

        private Area button;

        [SerializeField]
        private bool alwaysFocusUfterClear;

        [SerializeField]
        private bool activeOnIOS = true;

        [SerializeField]
        private bool UnfocusedIsInvisible = true;

        private void Awake()
        {
            button = GetComponent<Area>();

            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                // Runs before OnEnable, so an iPhone build with activeOnIOS off never subscribes.
                enabled = activeOnIOS;
            }
        }

        private void OnEnable()
        {
            Subscribe();
        }

        private void OnDisable()
        {
            UnSubscribe();
        }

        private void Subscribe()
        {
            button.clickCallback += Action;

            textControl.focusCallback += CheckVisibility;
            textControl.valueChangeCallback += CheckVisibility;
            textControl.unFocusCallback += CheckVisibility;
            // Applies the current state at once instead of waiting for the next focus or edit.
            CheckVisibility(textControl);
        }

        private void UnSubscribe()
        {
            button.clickCallback -= Action;
            textControl.focusCallback -= CheckVisibility;
            textControl.valueChangeCallback -= CheckVisibility;
            textControl.unFocusCallback -= CheckVisibility;
        }

        private void Action()
        {
            textControl.Value = string.Empty;
            if (alwaysFocusUfterClear)
            {
                textControl.focus();
            }
        }

        private void CheckVisibility(TextControl element)
        {
            // Example: text "abc" in an unfocused field with UnfocusedIsInvisible set hides the
            // button; clearing that flag shows it.
            button.setEnabled(!string.IsNullOrEmpty(element.Value) && (!UnfocusedIsInvisible || element.Focused));
        }
    }
}
