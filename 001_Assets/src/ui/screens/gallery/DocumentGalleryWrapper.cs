/*
 * Adapts a project document to gallery data: the id is its UUID, the title is the last segment of
 * its path, and the date is its creation time.
 */
using System;
using vib;

namespace ui.screens.gallery
{
	public class DocumentGalleryWrapper : IGalleryData
	{
		public DocumentGalleryWrapper(Project.IDocument document)
		{
			this.document = document;
		}

		public Project.IDocument document { get; private set; }

		#region IGalleryData implementation
		public string Id { get { return document.UUID; } }
		public string Title { get { return document.path[document.path.Count - 1]; } }
		public DateTime DateCreated { get { return document.created; } }
		#endregion
	}
}
