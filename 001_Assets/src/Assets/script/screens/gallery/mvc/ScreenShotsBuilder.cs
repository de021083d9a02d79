/*
 * Fills the screenshot gallery from the loaded project's screenshots, wrapping each one in a
 * ScreenShotElementModel that uses the controller and elementViewPrefab.
 */
using amazon.lib;
using aux;
using vib;
using ui.common;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
		/// <summary>
		/// Screen shots gallery enrty data source.
		/// <see cref="GalleryElemetsBuilder"/> for details.
		/// </summary>
		public sealed class ScreenShotsBuilder : GalleryElemetsBuilder
		{

				public override string NoElementsMessage {
						get {
								vib.Project proj = aux.Singleton<ProjectOpener>.Instance.LoadedProject;
								// Without a loaded project the message is the loading text rather
								// than the empty-gallery text.
								return (proj != null) ? string.Format (UserText.YouDontHaveAnyScreenshots, proj.Title) : UserText.Loading;
						}
				}
		
				public override void Build ()
				{
						BuildStarted ();
						BuildInternal ();
						BuildStoped ();
				}

				protected override void BuildInternal ()
				{
						UnityEngine.Debug.Log ("------------------------------\n request to build screenshots....");
						vib.Project proj = aux.Singleton<ProjectOpener>.Instance.LoadedProject;
						if (proj == null)
								return;
						// Items already found by UUID are skipped, so building again adds only new
						// screenshots.
						foreach (var screenshot in proj.Prj4_GetScreenshots ())
								if (Controller.Find (screenshot.UUID) == null)
										Controller.AddItem2Gallery (new ScreenShotElementModel (new DocumentGalleryWrapper (screenshot), Controller, elementViewPrefab));
				}
		}
}
