/*
 * Panel holding the gallery filters, which opens only on the sheets gallery screen. Its minimized
 * state drives the toggle button, the Escape hot key and the gallery shift animation.
 */
namespace ui.screens.gallery.mvc
{	
	using UnityEngine;
	
	using ui.common;
	using application.logic;
	using aux;
	
	public sealed class GalleryFiltersPanel: Panel
	{	
		[SerializeField]
		ToggleButton minimizeButton = null;
		
		[SerializeField]
		Area quitGalleryButton = null;
		
		[SerializeField] Animatable galleryShiftAnimation = null;

		void Start()
		{
			// While the panel is open, Escape minimizes it; once it is minimized, Escape goes to
			// the quit button instead.
			OriginalStateChanged += delegate(bool minimized) {
				minimizeButton.CurrentState = minimized ? 0 : 1; 
				minimizeButton.hotKey = minimized ? KeyCode.None : KeyCode.Escape;
				quitGalleryButton.hotKey = ( !minimized ) ? KeyCode.None : KeyCode.Escape;
				
				galleryShiftAnimation.OriginalState = !minimized;
			};
			
			minimizeButton.clickCallback += delegate() {
				Minimized = !Minimized;
			};
			minimizeButton.CurrentState = Minimized ? 0 : 1;
			
			// Accessibility changes toggle the panel only on the sheets gallery and not while a
			// sheet is in full view.
			minimizeButton.changeAccessibilityCallback += delegate(bool active) {
				if( Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.SHEETS_GALLERY_SCREEN
					|| Singleton<SheetsScreen>.Instance.VisualState == SheetsScreen.VisualStateEnum.FULLVIEW_SHEET ) 
				return;
				
				Minimized = !active;
			};
		}
		
		protected override void ProcessStateChanging (ScreensEnum from, ScreensEnum to)
		{
			if(to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX ) return;
			// Animates only when entering the sheets gallery; other transitions switch at once.
			// There the panel follows the toggle button's Active flag, unless a sheet is in full
			// view, which keeps it minimized.
			animationTime = to == ScreensEnum.SHEETS_GALLERY_SCREEN ?
				defaultAnimationTime :
				0f ;
			
			if( to != ScreensEnum.SHEETS_GALLERY_SCREEN ) {
				Minimized = true;
			}
			else {
					if( Singleton<SheetsScreen>.Instance.VisualState != SheetsScreen.VisualStateEnum.FULLVIEW_SHEET ) 
						Minimized = !minimizeButton.Active;
					else  
						Minimized = true;
			}
		}
	}
}
