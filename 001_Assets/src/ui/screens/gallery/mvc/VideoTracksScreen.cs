/*
 * Controls the track gallery screen's animation and minimized state as the application moves
 * between screens. ProcessStateChanging ignores dialog and progress screens and picks the slide
 * direction. It resets the gallery when leaving the gallery/full-view pair for any other screen,
 * and keeps the screen visible only in the gallery state. Quit moves to the recorder screen while
 * raising a flag for the length of that call.
 */
using ui.common;
using UnityEngine;
using aux;
using application.logic;
using application;

namespace ui.screens.gallery.mvc
{
    public sealed class VideoTracksScreen : ImageGalleryScreen
    {
        private bool restrictStateChange;

        protected override void Awake()
        {
            base.Awake();
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // those are dialog-type screens, we don't want them to mess with the
            // animation and minimize status of this screen
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;

            if (to == ScreensEnum.PROGRESS_SCREEN)
                return;

            if (from == ScreensEnum.MEASSAGE_BOX)
                return;

            if (from == ScreensEnum.TRACKS_GALLERY_SCREEN)
            {
                // Leaving the gallery for full view zooms from the center; leaving it for anywhere
                // else slides down.
                AnimationType = (to == ScreensEnum.TRACK_FULLVIEW_SCREEN) ? AnimationEnum.CENTER : AnimationEnum.DOWN;
            }
            else
            if (to == ScreensEnum.TRACKS_GALLERY_SCREEN)
            {
                AnimationType = (
                        from == ScreensEnum.TRACK_RECORDER_SCREEN ||
                        from == ScreensEnum.PROGRESS_SCREEN ||
                        from == ScreensEnum.TRACK_FULLVIEW_SCREEN
                    ) ? AnimationEnum.CENTER : AnimationEnum.DOWN;
            }

            // Moving between gallery and full view keeps the gallery's contents. E.g. full view to
            // scene resets it, but full view to gallery does not.
            if (from == ScreensEnum.TRACKS_GALLERY_SCREEN || from == ScreensEnum.TRACK_FULLVIEW_SCREEN)
            {
                if (to != ScreensEnum.TRACKS_GALLERY_SCREEN && to != ScreensEnum.TRACK_FULLVIEW_SCREEN)
                {
                    ResetScreen();
                }
            }

            Minimized = !(to == ScreensEnum.TRACKS_GALLERY_SCREEN);
        }

        private bool IsLogicStateChangeValid(ScreensEnum from, ScreensEnum to)
        {
            // Refuses the gallery-to-full-view change only while Quit is changing state.
            if (restrictStateChange && from == ScreensEnum.TRACKS_GALLERY_SCREEN && to == ScreensEnum.TRACK_FULLVIEW_SCREEN)
                return false;

            return true;
        }

        protected override void Quit()
        {
            restrictStateChange = true;
            FeaturesController.Instance.CurrentState = ScreensEnum.TRACK_RECORDER_SCREEN;

            restrictStateChange = false;
        }
    }
}
