/*
 * A hot-key action that carries a priority and is invoked with an event wrapper.
 */
using UnityEngine;
using ui.screens.navigation;
using KeyCode = iGUIKeyCode;

namespace ui.common
{
    public interface IHotKeyAction {
        int Priority {get;}
        void Invoke(EventWrapper e);
    }
}
