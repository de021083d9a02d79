/*
 * Multi-line text control on which a plain Return, or key code 271, ends editing and invokes
 * enterKeyCallback. Return combined with Shift or Control is left to normal handling.
 */
using ui.common;
using UnityEngine;

namespace ui.text
{
    public class MultilineField : TextControl
    {
        protected override void Awake()
        {
            base.Awake();
            multiline = true;
        }

        protected override bool ProcessKeyDown(EventWrapper currentEvent)
        {
            if (!base.ProcessKeyDown(currentEvent))
                return false;
            if (currentEvent.KeyCode != KeyCode.Return && (int)currentEvent.KeyCode != 271)
                return true;
            EventModifiers modifiers = currentEvent.Modifiers;
            // These combinations return true, and the control keeps focus.
            if (modifiers.Has(EventModifiers.Shift) || modifiers.Has(EventModifiers.Control))
                return true;

            currentEvent.Raw.Use();
            unFocus();
            if (enterKeyCallback != null)
                enterKeyCallback(this);
            return false;
        }
    }
}
