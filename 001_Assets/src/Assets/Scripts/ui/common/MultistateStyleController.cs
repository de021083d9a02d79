/*
 * A style controller that picks its style from the state of the MultistateButton on the same
 * object. State 0 uses the base style, and state n uses entry n-1 of styleDataExtended. It copies
 * the button's state on Start and then follows CurrentStateChanged, refreshing the style on every
 * change.
 */
using UnityEngine;
using ui.common;

namespace ui.common
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(MultistateButton))]
    public class MultistateStyleController : StyleController
    {
        [SerializeField]
        protected StyleData[] styleDataExtended;

        [SerializeField]
        protected int currentState;

        private MultistateButton Button
        {
            get
            {
                return VisibleElement as MultistateButton;
            }
        }

        protected override void Start()
        {
            // The state is copied before base.Start so that styleData already matches the button.
            currentState = Button.CurrentState;
            base.Start();
            Button.CurrentStateChanged += OnButtonStateChanged;
        }

        private void OnDestroy()
        {
            Button.CurrentStateChanged -= OnButtonStateChanged;
        }

        private void OnButtonStateChanged(int state)
        {
            currentState = state;
            RefreshStyle();
        }

        public override StyleData styleData
        {
            get
            {
                // Example: with two extended entries, state 2 reads index 1, while state 3 exceeds
                // the length and falls back to the base style.
                return 
                    currentState == 0 || styleDataExtended.Length < currentState ?
                        _styleData :
                        styleDataExtended[currentState - 1];
            }
        }

        // StyleController
        public override void UpdateColors(ColorSet background, ColorSet text)
        {
            // Every extended state gets the same background and text colors as the base style.
            foreach (var data in styleDataExtended)
            {
                data.normal.background = background.normalColor;
                data.hover.background  = background.hoverColor;
                data.passive.background = background.passiveColor;

                data.normal.text  = text.normalColor;
                data.hover.text   = text.hoverColor;
                data.passive.text = text.passiveColor;
            }

            base.UpdateColors(background, text);
        }

        protected override void OnValidate()
        {
            // Guarantees an array so that styleData and UpdateColors can index and iterate it.
            if (styleDataExtended == null)
            {
                styleDataExtended = new StyleData[1];
            }

            base.OnValidate();
            if (Button != null)
            {
                // Pushes the inspector value into the button. When it differs, this raises
                // CurrentStateChanged, which restyles through OnButtonStateChanged.
                Button.CurrentState = currentState;
            }
        }
    }
}
