/*
 * Tests that the vector document processor draws a PDF page and rectangle markups into textures,
 * by sampling single pixels. Each test first resets the player loop and replaces the processor
 * singleton, and closes the singleton again at its end. The page test writes a one-page black PDF
 * to the temp folder and opens it through a view whose callback fires one stepped frame later. It
 * then renders the view at two rotations. The markup test creates, fills and renders one markup
 * over a square texture, then checks its fill, its stroke and the clear space beside it.
 */
using System;
using System.IO;
using System.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;
using UnityEngine;
using Xunit;

namespace Program.Tests.Sheets
{
	// The rules the sheet views rest on: a view's page is drawn where the view puts it (turned as the sheet is), the
	// markups over it in image widths from its bottom left.
	[Collection("PlayerLoop")]
	public class VectorDocumentTests
	{
		// A portrait page, black all over: what is drawn of it is easy to tell from the clear around it.
		static string BlackPage()
		{
			var builder = new PdfDocumentBuilder();
			var page = builder.AddPage(200, 400);
			page.SetTextAndFillColor(0, 0, 0);
			// The last argument makes the rectangle filled, so the whole 200 by 400 page is opaque
			// black and every drawn pixel shows it.
			page.DrawRectangle(new PdfPoint(0, 0), 200, 400, 1, true);
			// A new GUID in each name keeps repeated runs from writing to each other's file.
			var path = Path.Combine(Path.GetTempPath(), "sheet-" + Guid.NewGuid().ToString("N") + ".pdf");
			File.WriteAllBytes(path, builder.Build());
			return path;
		}

		static DocumentView Open(string path, int rotation)
		{
			// Both resets must come before opening, so no queued frame or old instance from an
			// earlier test answers this open.
			PlayerLoopHost.Reset();
			VectorDocumentProcessor.CloseInstance();
			VectorDocumentProcessor.Instance.Open();
			DocumentView opened = null;
			var view = new DocumentView(path, 0, 1f, Vector2.zero, rotation, v => opened = v);
			Assert.Null(opened);	// the answer comes on a later frame, as the library's did
			// One step delivers the pending open, and the callback must then hold this very view.
			PlayerLoopHost.Step();
			Assert.Same(view, opened);
			return view;
		}

		// The rows of the texture top first, as the view's rect counts them.
		static Color32 At(Texture2D texture, int x, int yFromTop)
		{
			// GetPixels32 stores rows bottom first, so row yFromTop sits at height-1-yFromTop; for
			// the 400x200 texture, (200, 100) reads index 99*400+200 = 39800.
			return texture.GetPixels32()[(texture.height - 1 - yFromTop) * texture.width + x];
		}

		[Fact]
		public void TheViewsPageIsDrawnWhereTheViewPutsItTurnedAsTheSheetIs()
		{
			var path = BlackPage();
			var view = Open(path, 0);
			var texture = new Texture2D(400, 200);
			view.RenderDocumentView(texture, false, false);

			// the page (1:2) fits the viewport's height, centred: x 150..250
			var rect = view.CurrentSheetRect(new Vector2(400, 200));
			// The 200x400 page scaled to the viewport's height of 200 is 100 wide, and (400-100)/2
			// = 150 is left on each side.
			Assert.Equal(new Rect(150, 0, 100, 200), rect);
			Assert.Equal(255, At(texture, 200, 100).a);
			Assert.True(At(texture, 200, 100).r < 30);
			// Columns 100 and 300 lie outside 150..250, so they stay fully clear.
			Assert.Equal(0, At(texture, 100, 100).a);
			Assert.Equal(0, At(texture, 300, 100).a);

			// a quarter turn: the page lies across, 2:1, and fills the viewport
			view.SetRotation(1);
			view.RenderDocumentView(texture, false, false);
			// Turned, the page is 400x200, the viewport's own 2:1 shape, so it fits at scale 1 and
			// fills it edge to edge.
			Assert.Equal(new Vector2(400, 200), view.Extents);
			// Columns 10 and 390, near both side edges, are now opaque, where before only the
			// middle was.
			Assert.Equal(255, At(texture, 10, 100).a);
			Assert.Equal(255, At(texture, 390, 100).a);
			view.Close();
			VectorDocumentProcessor.CloseInstance();
		}

		[Fact]
		public void AMarkupIsDrawnInImageWidthsFromTheImagesBottomLeft()
		{
			PlayerLoopHost.Reset();
			VectorDocumentProcessor.CloseInstance();
			var processor = VectorDocumentProcessor.Instance;
			// The handle starts at zero and DoCreateMarkup fills it through the ref.
			var handle = IntPtr.Zero;
			processor.DoCreateMarkup(VectorDocumentProcessor.EMarkupType.Rect, ref handle);
			// a red frame, filled half see-through blue, over the image's left half and lower quarter
			var data = new VectorDocumentProcessor.MarkupData
			{
				markupType = VectorDocumentProcessor.EMarkupType.Rect,
				left = 0.1f, top = 0.1f, width = 0.4f, height = 0.2f,
				strokeColor = unchecked((int)0xFFFF0000), strokeWidth = 0.02f, fillColor = unchecked((int)0x800000FF),
			};
			// Left 0.1 and width 0.4 give x 10..50 on the 100 square; top 0.1 and height 0.2 give
			// y 10..30 from the bottom. The unchecked casts let ARGB values above int.MaxValue fit
			// an int.
			processor.DoUpdateMarkup(handle, ref data);
			var texture = new Texture2D(100, 100);
			// The markups are rendered from the origin over a 100 by 100 area, one image unit per
			// pixel.
			processor.AsyncRenderMarkups(Vector2.zero, new Vector2(100, 100), texture);

			// image (0,0) is the square's bottom left: rows from the top are 100 - y
			var inside = At(texture, 30, 80);
			Assert.Equal(255, inside.b);
			// The fill's alpha byte 0x80 is 128, and the range leaves room for rounding in the
			// blend.
			Assert.InRange(inside.a, 120, 136);
			var edge = At(texture, 10, 80);
			// x 10 lies on the left edge, so the opaque red stroke covers the fill there.
			Assert.Equal(new Color32(255, 0, 0, 255), edge);
			// Row 50 from the top is y 50, above the markup's top at y 30.
			Assert.Equal(0, At(texture, 30, 50).a);
			// x 70 is past the markup's right side at x 50.
			Assert.Equal(0, At(texture, 70, 80).a);
			VectorDocumentProcessor.CloseInstance();
		}
	}
}
