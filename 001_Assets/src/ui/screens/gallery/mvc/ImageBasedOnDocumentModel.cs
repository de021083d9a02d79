/*
 * Gallery image model backed by a project document: Document unwraps the descriptor, and Delete
 * removes that document, but only while a project is loaded.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using aux;
using iGUI;
using vib;

namespace ui.screens.gallery.mvc
{
	public abstract class ImageBasedOnDocumentModel : ImageElementModel
	{
		public ImageBasedOnDocumentModel(DocumentGalleryWrapper data, GalleryScrollView _controller, GalleryElementView _viewPrefab)
			: base(data, _controller, _viewPrefab)
		{
		}

		/// <summary>
		/// Null when the descriptor is not a DocumentGalleryWrapper.
		/// </summary>
		public Project.IDocument Document
		{
			get
			{
				var doc = Descriptor as DocumentGalleryWrapper;

				return (doc == null ? null : doc.document);
			}
		}


		public override bool Delete()
		{
			var project = Singleton<ProjectOpener>.Instance.LoadedProject;
			if (project == null)
			{
				return (false);
			}
			try
			{
				bool ok = Document.Remove();

				return (ok);
			}
			catch (Exception ex)
			{
				// Removal exceptions are logged and reported as false.
				Debug.LogException(ex);
			}

			return (false);
		}
	}
}
