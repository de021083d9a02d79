/*
 * Screen for the attachments gallery. For each screen transition it picks the slide direction and
 * whether the gallery is minimized. While quitting, it stops the gallery from opening the full
 * view. Message, modal and progress screens leave it untouched.
 */
namespace ui.screens.gallery.mvc
{
		
	using application.logic;
	
	using iGUI;
	using aux;
	
	public sealed partial class AttachmentsScreen: ImageGalleryScreen
	{	
	public AttachmentsScreen ()
	{
	}
	
	protected override void Awake ()
	{
		base.Awake ();
		deleteGroupButton.setEnabled(false);	
		Singleton<FeaturesController>.Instance.ChangeValidators += IsLogicStateChangeValid;
	}
	
	/// <summary>
	/// Going from the gallery to full view slides top to bottom, and going to any other screen
	/// slides bottom to top; entering the gallery from itself, progress or full view slides top to
	/// bottom, and entering from anywhere else slides bottom to top.
	/// </summary>
	protected override void ProcessStateChanging (ScreensEnum from, ScreensEnum to)
	{
		if (   to == ScreensEnum.MEASSAGE_BOX
		    || to == ScreensEnum.MODAL_BOX ) return;
		if( to == ScreensEnum.PROGRESS_SCREEN ) { return; }
		
		AnimationType = 
		    to == ScreensEnum.ATTACHMENT_FULL_VIEW ? AnimationEnum.FROM_TOP_TO_BOTTOM :
		    to != ScreensEnum.ATTACHMENTS_GALLERY_SCREEN ? AnimationEnum.FROM_BOTTOM_TO_TOP :
		    (from == ScreensEnum.ATTACHMENTS_GALLERY_SCREEN 
		        || from == ScreensEnum.PROGRESS_SCREEN
		        || from == ScreensEnum.ATTACHMENT_FULL_VIEW )? AnimationEnum.FROM_TOP_TO_BOTTOM : 
		    AnimationEnum.FROM_BOTTOM_TO_TOP 
		    ;
		
		
		// Leaving the pair of gallery and full view for another screen resets the gallery; moving
		// between the two keeps its contents.
		if(from == ScreensEnum.ATTACHMENTS_GALLERY_SCREEN
		   || from == ScreensEnum.ATTACHMENT_FULL_VIEW
		   ) {
			
			if(to != ScreensEnum.ATTACHMENTS_GALLERY_SCREEN
			   && to != ScreensEnum.ATTACHMENT_FULL_VIEW	
			   ) {	
				this.ResetScreen ();
			}
		}
		
		// The gallery is minimized on every other screen; when it is shown, the empty message is
		// refreshed so it names the project loaded now.
		Minimized = to != ScreensEnum.ATTACHMENTS_GALLERY_SCREEN;
		if( !Minimized ) {
			Controller.EmptyGalleryMessage = Builder.NoElementsMessage;
		}
	}
	
	private bool restrictStateChange = false; 
	private bool IsLogicStateChangeValid ( ScreensEnum from, ScreensEnum to )
	{
		if( restrictStateChange && from == ScreensEnum.ATTACHMENTS_GALLERY_SCREEN && to == ScreensEnum.ATTACHMENT_FULL_VIEW )
			return false;
		return true;
	}
	
	/// <summary>
	/// The flag is set only around RevertState, so the validator rejects a change from the gallery
	/// to full view raised during the revert and allows it again afterwards.
	/// </summary>
	sealed protected override void Quit ()
	{
		restrictStateChange = true;
		Singleton<FeaturesController>.Instance.RevertState ();	
		restrictStateChange = false;
	}
}
}
