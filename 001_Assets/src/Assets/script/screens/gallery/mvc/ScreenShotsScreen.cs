/*
 * Runs the screenshot gallery screen. For each application state change it picks the show or hide
 * animation and the minimized state, and it refuses a jump to the full view while it quits.
 */
using amazon.lib;
using UnityEngine;
using ui.common;
using ui.screens.gallery.mvc;

namespace ui.screens.gallery.mvc
{
		/// <summary>
		/// Screen shots screen.
		/// Request list of screen shots by <see cref="ScreenShotsBuilder"/>.
		/// </summary>
		public sealed class ScreenShotsScreen : ImageGalleryScreen
		{
				#region mvc
        
				bool restrictStateChange = false;
				protected override void ProcessStateChanging (application.logic.ScreensEnum from, application.logic.ScreensEnum to)
				{
						if (to == application.logic.ScreensEnum.MEASSAGE_BOX)
								return;
						if (to == application.logic.ScreensEnum.MODAL_BOX)
								return;
						if (to == application.logic.ScreensEnum.PROGRESS_SCREEN)
								return;

						// A full-view target scales; a target other than the gallery fades;
						// entering the gallery scales from the gallery, progress or full view and
						// fades from anywhere else.
						AnimationType = (to == application.logic.ScreensEnum.SCREENSHOT_FULLVIEW_SCREEN) ? ui.common.Screen.AnimationEnum.SCALE : ((to != application.logic.ScreensEnum.SCREENSHOTS_GALLERY_SCREEN) ? ui.common.Screen.AnimationEnum.FADE_IN_FADE_OUT : ((from == application.logic.ScreensEnum.SCREENSHOTS_GALLERY_SCREEN || from == application.logic.ScreensEnum.PROGRESS_SCREEN || from == application.logic.ScreensEnum.SCREENSHOT_FULLVIEW_SCREEN) ? ui.common.Screen.AnimationEnum.SCALE : ui.common.Screen.AnimationEnum.FADE_IN_FADE_OUT));
						// Leaving the sheets gallery or the full view for anything other than the
						// full view or this gallery resets the screen.
						if (from == application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN || from == application.logic.ScreensEnum.SCREENSHOT_FULLVIEW_SCREEN) {
								if (!(to == application.logic.ScreensEnum.SCREENSHOT_FULLVIEW_SCREEN || to == application.logic.ScreensEnum.SCREENSHOTS_GALLERY_SCREEN))
										ResetScreen ();
						}
						Minimized = to != application.logic.ScreensEnum.SCREENSHOTS_GALLERY_SCREEN;
				}
        
				bool IsLogicStateChangeValid (application.logic.ScreensEnum from, application.logic.ScreensEnum to)
				{
						// Rejects only the gallery-to-full-view change, and only while Quit is
						// running.
						if (restrictStateChange && from == application.logic.ScreensEnum.SCREENSHOTS_GALLERY_SCREEN && to == application.logic.ScreensEnum.SCREENSHOT_FULLVIEW_SCREEN)
								return false;
						return true;
				}

				protected override void Quit ()
				{
						// The flag is raised only for the duration of base.Quit.
						restrictStateChange = true;
						base.Quit ();
						restrictStateChange = false;
				}
				#endregion
				
		}
}
