/*
 * Adapts a marker's attachment comment to gallery item data: its GUID as text is the id, its file
 * name the title and its creation time the date.
 */
using static vim.Marker;
using System;

namespace ui.screens.gallery
{
	public class AttachGalleryWrapper : IGalleryData
	{
		public AttachGalleryWrapper(vim.Marker.AttachmentComment attach)
		{
			this.attach = attach;
		}

		public vim.Marker.AttachmentComment attach { get; private set; }

		#region IGalleryData implementation
		public string Id { get { return attach.GUID.ToString(); } }
		public string Title { get { return attach.Filename; } }
		public DateTime DateCreated { get { return attach.Created;} }
		#endregion
	}
}
