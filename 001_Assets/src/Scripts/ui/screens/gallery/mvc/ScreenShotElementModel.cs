/*
 * A gallery item for a screenshot stored in a project document. Clicking it shows the screenshot
 * in the full-view screen, and previews are built from the document body. Export() opens a save
 * dialog, and on approval runs the Export(path) iterator under ProgressScreen, which polls
 * ExportingProgress. Meanwhile ProjectHelper.GetRawData hands the document bytes to
 * ExportRawImage, which writes them. Both export paths need a loaded project and a Descriptor.
 */
using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

namespace ui.screens.gallery.mvc
{
	using application.logic;
	using aux;
	using vib;

	public sealed class ScreenShotElementModel : ImageBasedOnDocumentModel
	{
		public ScreenShotElementModel(DocumentGalleryWrapper data, GalleryScrollView _controller, GalleryElementView _viewPrefab) : base(data, _controller, _viewPrefab)
		{
		}

		public override void Action()
		{
			Singleton<ScreenShotFullViewScreen>.Instance.VisualizedModelId = Id;
		}

		public override void Export()
		{
			if (Singleton<ProjectOpener>.Instance.LoadedProject == null || Descriptor == null)
				return;

			Action<bool, string> act = delegate(bool approved, string fullPath)
			{
				if (!approved)
					return;

				IEnumerable<float> exporting = Export(fullPath);
				ProgressScreen.OperationName = string.Format(UserText.Exporting, Title);
				ProgressScreen.Information = string.Empty;
				ProgressScreen.Run(exporting, (MessageBoxWindow.UserDecisionEnum result) => false, delegate
				{
					Singleton<FeaturesController>.Instance.RevertState();
				}, true);
			};

			string fileType = string.Empty;
			fileType = "JPG Files|*.jpg||";

			// Colons in the title are replaced with dots in the suggested file name.
			string escapedTitle = Title.Replace(':', '.');
			NativeDialogs.OpenSaveFileDialog(act, escapedTitle, fileType, "jpg");
		}

		public override IEnumerable<float> Export(string fullPath)
		{
			ExportingProgress = 0f;

			Project project = Singleton<ProjectOpener>.Instance.LoadedProject;

			if (project == null || Descriptor == null)
				yield break;

			// EndsWith checks only for "jpg". So "a.jpg", and also "ajpg", stay unchanged, while
			// "a" becomes "a.jpg".
			if (!fullPath.EndsWith("jpg"))
				fullPath = string.Format("{0}.jpg", fullPath);

			ExportingProgress = 0.25f;

			Action<byte[]> gotRawData = (buffer) =>
			{
				ExportRawImage(fullPath, buffer);
			};

			ProjectHelper.GetRawData(Document.Body, gotRawData);

			// Keeps yielding the current progress until the raw-data callback sets it to 1. If the
			// callback runs synchronously, the loop ends at once.
			while (ExportingProgress < 1)
				yield return ExportingProgress;

			yield return 1f;
		}

		private void ExportRawImage(string path, byte[] buffer)
		{
			try
			{
				// 0.85 marks that the bytes have arrived.
				ExportingProgress = 0.85f;

				if (buffer == null || string.IsNullOrEmpty(path))
				{
					Trace.Error(string.Format(UserText.CantExportItem, Title));
					return;
				}

				File.WriteAllBytes(path, buffer);
			}
			catch (Exception ex)
			{
				Debug.LogException(ex);
				Trace.Error(string.Format(UserText.CantExportItem, Title));
			}
			finally
			{
				// Runs on every path, including a null buffer and a write error, and so ends the
				// waiting loop in Export.
				ExportingProgress = 1.0f;
			}
		}

		#region Thumbnail
		protected override void RequestPreview(Action<Texture> answer)
		{
			RequestImage(true, answer);
		}

		/// <summary>
		/// small selects the preview size. A null answer, or no loaded project, means no image is
		/// requested.
		/// </summary>
		public void RequestImage(bool small, Action<Texture> answer)
		{
			if (answer == null)
				return;
			
			Project project = Singleton<ProjectOpener>.Instance.LoadedProject;
			if (project == null)
				return;

			ProjectHelper.CreateImage(Document.Body, small, answer);
		}
		#endregion
	}
}
