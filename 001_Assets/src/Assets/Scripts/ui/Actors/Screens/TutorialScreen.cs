/*
 * Base for tutorial screens that are hidden in their original state. It forwards minimize and
 * restore to OnVisibleHasBeenChanged, and it minimizes itself, animated, when the app leaves the
 * tutorial screen.
 */
using application.logic;
using device;
using iGUI;
using ui.common;
using Screen = ui.common.Screen;
using UnityEngine;

namespace ui.screens
{
    public abstract class TutorialScreen : Screen
    {
        protected abstract void OnVisibleHasBeenChanged(bool minimized);

        protected override void Start ()
        {
            base.Start ();
            OriginalStateChanged += OnVisibleHasBeenChanged;
        }

        protected override bool HideInOriginalState{ get { return true; } }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to){
            if(to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;
            
            AnimationType = from == ScreensEnum.TUTORIAL_SCREEN ? AnimationEnum.Animated : AnimationEnum.Immedeately;
            if(from == ScreensEnum.TUTORIAL_SCREEN)
                Minimized = true;
        }
    }
}
