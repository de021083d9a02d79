/*
 * Shows one screenshot at full size and lets the user step to the previous or next one, export it,
 * delete it or go back to the gallery. The screenshot list is the GalleryScrollView owned by
 * ScreenShotsScreen, read through Controller, and VisualizedModelId holds the id of the item
 * shown. Setting that id drives the application state: a non-empty id selects the full-view
 * screen, and clearing it reverts the state. Refresh rebuilds the labels and button states from
 * the id and asks the item for its texture. The texture is released whenever the screen minimizes
 * or loads another image.
 */
using System;
using UnityEngine;
using amazon.lib;
using ui.screens.gallery.mvc;
using ui.common;

namespace ui.screens.gallery.mvc
{
		/// <summary>
		/// Full screen shot view screen.
		/// Shows actual screenshot and allows to view next or previous screenshot.
		/// Uses <see cref="ScreenShotsScreen"/> ability of modyfing <see cref="ScreenShotsScreen.Controller"/> as collection.
		/// Listenes <see cref="GalleryScrollView.OnElementWillRemoved"/> for taking actions in case removal of current item.
		/// </summary>
		public sealed class ScreenShotFullViewScreen : ui.common.Screen
		{
				#region components

				[SerializeField]
				Element titleElement;
				[SerializeField]
				Area backButton;
				[SerializeField]
				Area nextButton;
				[SerializeField]
				Element numberElement;
				[SerializeField]
				Area export;
				[SerializeField]
				Area delete;
				[SerializeField]
				Area backToGallery;
				[SerializeField]
				Element closeFullView;
				[SerializeField]
				Element progressFullView;
				[SerializeField]
				iGUI.iGUIImage fullViewImage;

				#endregion
        
				string _visualizedModelId;
				public string VisualizedModelId {
						get { return _visualizedModelId; }
						// Empty to empty changes nothing; non-empty to empty reverts the state
						// once; any non-empty value sets the full-view state, even if that state
						// is already set.
						set {
								string previous = _visualizedModelId;
								_visualizedModelId = value;
								if (!string.IsNullOrEmpty (_visualizedModelId)) {
										aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SCREENSHOT_FULLVIEW_SCREEN;
								}
								else if (!string.IsNullOrEmpty (previous))
										aux.Singleton<application.logic.FeaturesController>.Instance.RevertState ();
						}
				}

				/// <summary>
				/// Always reads through the ScreenShotsScreen singleton, so both screens work on
				/// the same list and filter.
				/// </summary>
				GalleryScrollView Controller {
						get { return aux.Singleton<ScreenShotsScreen>.Instance.Controller; }
				}

				protected override void Start ()
				{
						base.Start ();
						AnimationFinished += OnAnimationFinished;
						backButton.clickCallback += () => {
								VisualizedModelId = Controller.PreviuosId (VisualizedModelId);
								Refresh ();
						};
						nextButton.clickCallback += () => {
								VisualizedModelId = Controller.NextId (VisualizedModelId);
								Refresh ();
						};
						// Focuses the gallery on the shown item before switching back, so the
						// gallery opens at that item.
						backToGallery.clickCallback += () => {
								if (!string.IsNullOrEmpty (VisualizedModelId))
										Controller.FocusedItem = Controller.Find (VisualizedModelId);
								aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SCREENSHOTS_GALLERY_SCREEN;
						};
						export.clickCallback += () => {
								var item = Controller.Find (VisualizedModelId) as ScreenShotElementModel;
								if (item == null)
										return;
								item.Export ();
						};
						delete.clickCallback += () => {
								// Runs only after the user answers the confirmation; the item is
								// removed from the list only when its own Delete reports success.
								Action<bool> onConfirmed = (bool wasApproved) => {
										if (!wasApproved)
												return;
										var item = Controller.Find (VisualizedModelId) as ScreenShotElementModel;
										if (item == null || !item.Delete ())
												return;
										Controller.RemoveElement (item);
								};
								aux.Singleton<MessageBoxWindow>.Instance.ShowConfirmation (aux.UserText.reallyDelete, onConfirmed);
						};
						closeFullView.clickCallback += () => {
								aux.Singleton<application.logic.FeaturesController>.Instance.RevertState ();
						};
						// When the shown item is about to be removed while the screen is visible,
						// this moves to the next item, or to the previous one if there is no next;
						// an empty result also reverts the application state.
						Controller.OnElementWillRemoved += (GalleryElementModel model) => {
								if (!Visible || model == null || model.Id != VisualizedModelId)
										return;
								string nextId = Controller.NextId (model.Id);
								if (string.IsNullOrEmpty (nextId))
										nextId = Controller.PreviuosId (model.Id);
								VisualizedModelId = nextId;
								Refresh ();
						};
				}

				void OnAnimationFinished (bool minimized)
				{
						// Loads content only when the show animation ends, and frees the texture
						// when the hide animation ends.
						if (!minimized)
								Refresh ();
						else
								ReleaseContent ();
				}

				void Refresh ()
				{
						var item = Controller.Find (VisualizedModelId) as ScreenShotElementModel;
						if (item != null) {
								titleElement.Title = item.Title;
								int index = Controller.Index (VisualizedModelId);
								// Example: with 5 filtered items and index 4, back is active, next
								// is passive, and the counter format receives 5 and 5 through
								// index + 1.
								backButton.Passive = index <= 0;
								nextButton.Passive = index >= Controller.NumberOfFilterPassedElements - 1;
								string center = (Controller.WasFilterApplied) ? aux.UserText.NumberOfFilteredItems : aux.UserText.NumberOf;
								numberElement.Title = string.Format (center, index + 1, Controller.NumberOfFilterPassedElements);
								// Export stays blocked until the image callback delivers a
								// texture.
								export.Blocked = true;
								delete.Blocked = false;
								// The current texture is marked unused before the next one is
								// requested.
								ReleaseContent ();
								progressFullView.setEnabled (true);
								item.RequestImage (false, (Texture texture) => {
										progressFullView.setEnabled (false);
										fullViewImage.image = texture;
										export.Blocked = false;
								});
						} else {
								// When no item matches the id, navigation and both actions are
								// disabled and the counter receives 0 and 0.
								titleElement.Title = aux.UserText.YouDontSelectAnyScreenshot;
								numberElement.Title = string.Format (aux.UserText.NumberOf, 0, 0);
								backButton.Passive = true;
								nextButton.Passive = true;
								export.Blocked = true;
								delete.Blocked = true;
						}
				}

				void ReleaseContent ()
				{
						aux.TextureCache.UnuseTexture (fullViewImage);
				}

				protected override void ProcessStateChanging (application.logic.ScreensEnum from, application.logic.ScreensEnum to)
				{
						// Overlay states leave the animation type and the minimized flag
						// unchanged, so the screen stays as it is beneath them.
						if (to == application.logic.ScreensEnum.MEASSAGE_BOX)
								return;
						if (to == application.logic.ScreensEnum.MODAL_BOX)
								return;
						if (to == application.logic.ScreensEnum.PROGRESS_SCREEN)
								return;
						// The screen scales when moving to or from the gallery and fades
						// otherwise; it is minimized for every target except the full view.
						AnimationType = (from == application.logic.ScreensEnum.SCREENSHOTS_GALLERY_SCREEN || to == application.logic.ScreensEnum.SCREENSHOTS_GALLERY_SCREEN) ? AnimationEnum.SCALE : AnimationEnum.FADE_IN_FADE_OUT;
						Minimized = to != application.logic.ScreensEnum.SCREENSHOT_FULLVIEW_SCREEN;
				}

		}
}
