/*
 * Contract for a tab screen: a RectTransform holder, appear and disappear lifecycle callbacks, and
 * a reset.
 */
using UnityEngine;
using ui.screens.navigation;

namespace ui5
{
    public interface ITabScreen {
        RectTransform Holder { get; }
        void ViewWillAppear();
        void ViewDidAppear();
        void ViewWillDisappear();
        void ViewDidDisappear();
        void Reset();
    }
}
