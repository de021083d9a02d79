/*
 * Gallery tile view that adds a PDF mode: a fixed preview texture plus a busy indicator. Reset
 * hides the indicator again.
 */
using UnityEngine;
using ui.common;

namespace ui.screens.gallery.mvc {
	public sealed class AttachmentView : ImageElementView {
		#pragma warning disable 0169, 0649
		[SerializeField]	private		Texture				pdfPreviewImage;
		[SerializeField]	private		Element				indicatorElement;
		#pragma warning restore 0169, 0649
		
		public override void Reset()
		{
			base.Reset();
			
			this.indicatorElement.setEnabled(false);
		}
		
		public void RefreshPdfPreview(bool indicator)
		{
			base.Refresh(this.pdfPreviewImage);
            this.indicatorElement.setEnabled(indicator);
		}
	}
}
