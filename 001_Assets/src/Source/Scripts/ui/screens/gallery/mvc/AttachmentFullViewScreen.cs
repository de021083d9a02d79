/*
 * Shows one gallery attachment image full screen, with previous/next navigation, zoom, export, a
 * return to the gallery and a jump to the attachment's marker. VisualizedModelId chooses the
 * displayed item, switches the application state, and is looked up through the gallery's
 * GalleryScrollView. Refresh requests the image asynchronously and ignores answers for items that
 * are no longer shown. Gestures depend on two flags, screen visible and image loaded, set by
 * ProcessStateChanging and Refresh. While the screen is visible, the controller's add and remove
 * events keep the navigation and the shown item current.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

using iGUI;
using vim.vom;
using vim;
using amazon.lib;

using aux;

using application.logic;
using ui.common;
using Screen = ui.common.Screen;

namespace ui.screens.gallery.mvc{	
    public sealed partial class AttachmentFullViewScreen : Screen {
		#pragma warning disable 0169, 0649
		[SerializeField]	private		Area				backButton				= null;
		[SerializeField]	private		Area				nextButton				= null;	
		[SerializeField]	private		Element				titleElement			= null;	
		[SerializeField]	private		Element				numberElement			= null;
		[SerializeField]	private		iGUIImage			fullViewImage			= null;
		[SerializeField]	private		Area				export					= null;
		[SerializeField]	private		Area				backToGallery			= null;
		[SerializeField]	private		Area				toMarker				= null;
		[SerializeField]	private		Element				progressFullView		= null;		
		#pragma warning restore 0169, 0649

		string				_visualizedModelId;

		/// <summary>
		/// A non-empty id enters the full-view state. Clearing an id that was set reverts to the
		/// previous state, and going from empty to empty changes nothing.
		/// </summary>
		public string VisualizedModelId {
			get {
				return _visualizedModelId;
			}
			set {
				var previousValue = this._visualizedModelId;
				
				this._visualizedModelId = value;
				
				if(!string.IsNullOrEmpty(this._visualizedModelId)){
					Singleton<FeaturesController>.Instance.CurrentState  = ScreensEnum.ATTACHMENT_FULL_VIEW;
				} else 
				if(!string.IsNullOrEmpty(previousValue)) {
					Singleton<FeaturesController>.Instance.RevertState();
				}				
			}
		}

		GalleryScrollView Controller {
			get {
				return AttachmentsScreen.Instance.Controller;
			}
		}

		#pragma warning disable 0169, 0649
		[SerializeField]	private		Element				zoomIn;
		[SerializeField]	private		Element				fitToScreen;
		[SerializeField]	private		Element				zoomOut;
		#pragma warning restore 0169, 0649
		
		[SerializeField]	private GUIGesturesHandler		guiBlockers = null;
		[SerializeField]	private GestureSystem			gestureSystem = null;
		[SerializeField]	private ImageGestureHandler		imgGestures = null;
		/// <summary>
		/// Its combined state change switches the gesture system on or off, and it is fed by the
		/// SelfVisible and ImgLoaded flags. Both flags start false, so no gesture acts before the
		/// screen is shown and an image arrives.
		/// </summary>
		private FlagsAllTrue			gestureEnableFlags = null;
		private enum eGestureEnableFlags: int{
			SelfVisible = 0,
			ImgLoaded = 1,
			COUNT
		}

		protected override void Awake ()
		{
			base.Awake ();
			
			this.zoomIn.clickCallback		+= this.ZoomIn;
			this.fitToScreen.clickCallback	+= this.FitToScreen;
			this.zoomOut.clickCallback		+= this.ZoomOut;

			this.gestureSystem.Refresh(new List<IGestureHandler>{this.imgGestures, this.guiBlockers});
			this.gestureEnableFlags	= new FlagsAllTrue ((int)eGestureEnableFlags.COUNT);
			this.gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, false, false);
			this.gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, false, false);
			this.gestureEnableFlags.OnStateChanged += (state) => { this.gestureSystem.SetActive(state); };

			this.AnimationFinished	+= this.OnAnimationFinished;
		}

		protected override void Start()
		{
			base.Start();
			
			export.clickCallback			+= () => 
			{							
				var model = this.Controller.Find(this.VisualizedModelId) as AttachmentModel;
				if(model == null) {
					return;
				}
				
				model.Export();
			};
			
			backButton.clickCallback	+= () => {
				// Steps to the nearest earlier item that passes IsImage, so PDF attachments are
				// skipped.
				this.VisualizedModelId	= this.PreviousClosestImage(this.VisualizedModelId);
				this.Refresh();
			};

			nextButton.clickCallback	+= () => {
				this.VisualizedModelId	= this.NextClosestImage(this.VisualizedModelId);
				this.Refresh();
			};			
			
			this.toMarker.clickCallback		+= this.GoToMarker;

			// Makes the shown item the gallery's focused item before leaving this state.
			this.backToGallery.clickCallback += () => {
				if(!string.IsNullOrEmpty(this.VisualizedModelId)) {
					this.Controller.FocusedItem	= this.Controller.Find(this.VisualizedModelId);
				}
				Singleton<FeaturesController>.Instance.CurrentState		= ScreensEnum.ATTACHMENTS_GALLERY_SCREEN;
			};

			this.Controller.OnElementWasAdded		+= (model) => {
				if(!this.Visible) {
					return;
				}

				// A new item can change the position and the count. Unless the added item is the
				// one being shown, only the navigation is refreshed.
				if(model.Id == this.VisualizedModelId) {
					this.Refresh();
				} else {
					var index	= this.Controller.Index(this.VisualizedModelId);
					if(index >= 0) {
						this.RefreshNavigation(index);
					}
				}
			};
			
			this.Controller.OnElementWillRemoved	+= (model) => {
				if(!this.Visible || model == null || model.Id != this.VisualizedModelId) {
					return;
				}
				
				// When the shown item is removed, the screen moves to the next image, or to the
				// previous one if there is no next. With neither, the empty id reverts the state.
				var availableItemId		= this.NextClosestImage(model.Id);
				if(string.IsNullOrEmpty(availableItemId))
				{
					availableItemId = this.PreviousClosestImage(model.Id);
				}
				
				this.VisualizedModelId	= availableItemId;
				
				this.Refresh();
			};
			
		}

		private void OnAnimationFinished(bool minimized)
		{			
			// Reloads the image when the show animation ends and frees the texture when minimizing
			// ends.
			if(!minimized) {
                this.Refresh();
			} else {
                this.ReleaseContent();
			}
		}		
		
		private void GoToMarker()
		{
			if(string.IsNullOrEmpty(this.VisualizedModelId)){
				return;
			}
			
			var model = this.Controller.Find(this.VisualizedModelId) as AttachmentModel;
			if(model == null) {
				return;
			}
			
			var marker	= AttachmentsStorage.Instance.GetMarker(model.Attachment);
			if(marker == null) {
				return;
			}			
			
			// Opens the scene with the issue tracker, marks the attachment to select in the marker
			// chat, then navigates to its marker.
			SceneScreen		.Instance.OpenWithIssueTracker();			
			GUIMarkerChat	.attachToSelect		= model.Attachment;					
			Markers2			.Instance.ToMarkerFromGallery(marker);
		}
		
		private bool IsImage(GalleryElementModel model)
		{
			var attachModel	= model as AttachmentModel;
			if(attachModel == null) {
				return false;
			}
			
			return attachModel.IsImage;
		}
		
		private string NextClosestImage(string id)
		{
			return Controller.NextId(id, IsImage);
		}
		
		private string PreviousClosestImage(string id)
		{
			return Controller.PreviuosId(id, IsImage);
		}		
		
		
		private void Refresh()
		{

			// Gestures stay off from here until the new texture arrives.
			this.gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, false, false);
			
			var model = this.Controller.Find(this.VisualizedModelId) as AttachmentModel;
			
			if(model != null) {
				var index	= this.Controller.Index(this.VisualizedModelId);
				
				titleElement.Title	= model.Title;
				
				this.RefreshNavigation(index);
				
				this.ReleaseContent();

				this.export.Blocked = true;

				this.progressFullView.setEnabled(true);
				// The id is captured so that an answer for an item the user has since left is
				// dropped instead of replacing the newer image.
				var requestedId = this.VisualizedModelId;
				model.RequestImage(false, 
					(texture) => {
					
					if(requestedId != this.VisualizedModelId) {
						return;
					}

					this.export.Blocked = false;
					this.progressFullView.setEnabled(false);

					// A failed load still unblocks export and hides the progress, but leaves
					// gestures off.
					if(texture == null) {
						return;
					}

					this.gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, true, false);

					this.fullViewImage.setWidth(texture.width);
					this.fullViewImage.setHeight(texture.height);
					this.fullViewImage.image		= texture;
	
					this.imgGestures.Fit();
				});
			} else {
				titleElement.Title	= aux.UserText.YouDontSelectAnyAttachment;
				numberElement.Title = string.Format(aux.UserText.NumberOf, 0, 0);
				
				this.backButton.Passive	= true;
				this.nextButton.Passive	= true;
				
				this.export.Blocked 	= true;
                
				// An id that the controller no longer finds triggers a rebuild of the gallery.
				if(!string.IsNullOrEmpty(this.VisualizedModelId)) {
					this.Controller.Rebuild();
				}
			}	
		}

		private void ReleaseContent()
		{
			TextureCache.UnuseTexture(this.fullViewImage);
		}
		
		private void RefreshNavigation(int index)
		{
			if(index >= 0) {
				// At index 0 of 5 items, back is passive and next is active; at index 4, next is
				// passive. The counter shows index + 1 over the filtered count.
				this.backButton.Passive = index <= 0;                
				this.nextButton.Passive = index < 0 || index >= Controller.NumberOfFilterPassedElements - 1;
				
				var numberDesc = Controller.WasFilterApplied ? 
										UserText.NumberOfFilteredItems :
										UserText.NumberOf;
				this.numberElement.Title = string.Format(numberDesc, index + 1, Controller.NumberOfFilterPassedElements); 
			} else {
				this.backButton.Passive = true;
				this.nextButton.Passive = true;
				
				this.numberElement.Title = string.Format(UserText.NumberOf, 0, 0);
			}			
		}
		
		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {	
			
			// Message boxes, modal boxes and the progress screen leave this screen as it is. Any
			// other state minimizes it unless that state is the full view, and the SelfVisible
			// flag follows.
			if(to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) {
				return;
			}
			if(to == ScreensEnum.PROGRESS_SCREEN) {
				return;
			}
			
			base.Minimized = !(to == ScreensEnum.ATTACHMENT_FULL_VIEW);
			gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, !Minimized, false);
		}


		public void ZoomIn()
		{
			// Does nothing while the gesture system is inactive, which the gesture flags control.
			if(this.gestureSystem.IsActive)
			{			
				this.imgGestures.ZoomIn ();
			}
		}

		public void ZoomOut()
		{
			if(this.gestureSystem.IsActive)
			{			
				this.imgGestures.ZoomOut ();
			}
		}
		
		public void FitToScreen()
		{
			if(this.gestureSystem.IsActive)
			{			
				this.imgGestures.Fit ();
			}
		}		

	}
	
}
