/*
 * Single-line text control on which Return, or key code 271, finishes editing. The event is
 * consumed, focus is dropped and enterKeyCallback is invoked.
 */
using UnityEngine;
using ui.common;

namespace ui.text
{
    public class OnelineField : ui.text.TextControl
    {
        protected override void Awake()
        {
            base.Awake();
            multiline = false;
        }

        protected override bool ProcessKeyDown(EventWrapper currentEvent)
        {
            if (!base.ProcessKeyDown(currentEvent))
                return false;

            // Any other key that the base accepted goes on with true.
            if (currentEvent.KeyCode != KeyCode.Return && (int)currentEvent.KeyCode != 271)
                return true;

            currentEvent.Raw.Use();
            unFocus();
            if (enterKeyCallback != null)
                enterKeyCallback(this);
            return false;
        }
    }
}
