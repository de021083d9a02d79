/*
 * Keeps one lazily created instance that caches parsed page lists by path, word selections per
 * path, markup data by handle, and the pixels of the last view render. Requests are served at once
 * on the calling thread. Callbacks go through a queue that a hidden Worker object drains each
 * frame after Open; without Open they run immediately. Rendering re-reads the PDF whenever its
 * cache key changes, and tracing, selection marks and object descriptions re-read the page's words
 * with PdfPig on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Docnet.Core;
using Docnet.Core.Models;
using UnityEngine;

/// <summary>
/// Vector documents (the sheets' PDF files) for DocumentView: parses, renders and traces them, and keeps the markups
/// drawn over them. PDFium (NuGet Docnet.Core) reads and renders the pages, PdfPig reads their words. Requests answer
/// on the main thread from the next frame on, as the native library's did.
/// </summary>
public sealed partial class VectorDocumentProcessor
{
	public enum EMarkupType
	{
		Line,
		Rect,
		Ellipse,
		Text,
		TextPointer,
		Poly
	}

	public partial struct MarkupData
	{
		public EMarkupType markupType;
	}

	/// <summary>The longest side a page is rendered at for a view (a closer zoom is scaled up from it).</summary>
	const int ViewRenderLimit = 4096;

	private static VectorDocumentProcessor instance;

	private readonly Dictionary<string, VectorDocumentData> documents = new Dictionary<string, VectorDocumentData>();
	private readonly Dictionary<IntPtr, MarkupData> markups = new Dictionary<IntPtr, MarkupData>();
	private readonly Dictionary<string, HashSet<string>> selections = new Dictionary<string, HashSet<string>>();
	private readonly Queue<Action> answers = new Queue<Action>();
	private int lastMarkupHandle;
	private int lastDocumentHandle;
	private Worker worker;

	// the page rendered last for a view: panning re-samples it instead of rendering anew
	private string renderedKey;
	private Color32[] renderedPixels;
	private int renderedWidth, renderedHeight;

	public static VectorDocumentProcessor Instance
	{
		// Created on first use; CloseInstance drops it, so the next access builds a fresh one that
		// must be opened again.
		get { return instance ?? (instance = new VectorDocumentProcessor()); }
	}

	public static void CloseInstance()
	{
		if (instance == null)
			return;
		// The caches and queue are cleared, so queued answers are dropped without running.
		instance.documents.Clear();
		instance.markups.Clear();
		instance.answers.Clear();
		if (instance.worker != null)
			UnityEngine.Object.Destroy(instance.worker.gameObject);
		instance.IsOpen = false;
		instance = null;
	}

	public bool IsOpen { get; private set; }

	/// <summary>Starts the library and the worker that hands answers back on the main thread.</summary>
	public void Open()
	{
		if (IsOpen)
			return;
		// Getting DocLib.Instance loads PDFium now rather than on the first request.
		var pdfium = DocLib.Instance;
		var go = new GameObject("VectorDocumentProcessor");
		// The object is kept across scene loads so that answers keep being delivered.
		UnityEngine.Object.DontDestroyOnLoad(go);
		worker = go.AddComponent<Worker>();
		IsOpen = true;
	}

	/// <summary>Runs the answers queued so far (on the main thread, each frame).</summary>
	sealed class Worker : MonoBehaviour
	{
		void Update()
		{
			if (instance == null)
				return;
			// Only the answers queued before this pass run; answers they queue wait a frame, and
			// the count check stops the loop if the queue is emptied meanwhile.
			int count = instance.answers.Count;
			while (count-- > 0 && instance.answers.Count > 0)
				instance.answers.Dequeue()();
		}
	}

	void Answer(Action action)
	{
		// Before Open there is no worker, and the callback runs synchronously.
		if (worker == null)
			action();
		else
			answers.Enqueue(action);
	}

	public bool IsDocumentParsed(string path)
	{
		return path != null && documents.ContainsKey(path);
	}

	public void AsyncRequestParseDocument(string path, Action<List<VectorDocumentPageDesc>> onParsed)
	{
		VectorDocumentData data;
		// Each path is parsed once; later requests answer from the cache.
		if (!documents.TryGetValue(path, out data))
		{
			List<VectorDocumentPageDesc> pages;
			try
			{
				pages = ReadPages(path);
			}
			catch (Exception e)
			{
				Debug.LogWarning("Vector document cannot be parsed: " + path + ": " + e.Message);
				// A file that fails to parse is only logged, and onParsed is never called for it.
				return;
			}
			data = new VectorDocumentData(new IntPtr(++lastDocumentHandle), pages);
			documents[path] = data;
		}
		Answer(() => onParsed(data.pagesDesc));
	}

	public void AsyncCloseDocument(string path)
	{
		documents.Remove(path);
		selections.Remove(path);
		// Only this path's cached render is dropped; the "|" keeps "a.pdf" from matching a key of
		// "a.pdf2".
		if (renderedKey != null && renderedKey.StartsWith(path + "|", StringComparison.Ordinal))
			renderedKey = null;
	}

	/// <summary>The pages of the file: names and sizes in points (PDFium reads them, or throws for a file that is no PDF).</summary>
	static List<VectorDocumentPageDesc> ReadPages(string path)
	{
		var pages = new List<VectorDocumentPageDesc>();
		// A scale of 1 gives page sizes in PDF points.
		using (var doc = DocLib.Instance.GetDocReader(path, new PageDimensions(1.0)))
		{
			int count = doc.GetPageCount();
			for (int i = 0; i < count; i++)
			{
				// Pages are named and given handles by their 1-based number.
				using (var page = doc.GetPageReader(i))
					pages.Add(new VectorDocumentPageDesc
					{
						name = (i + 1).ToString(),
						extents = new Vector2(page.GetPageWidth(), page.GetPageHeight()),
						handle = new IntPtr(i + 1)
					});
			}
		}
		return pages;
	}

	/// <summary>
	/// The page rendered at scale (pixels per point) over white, turned by quarter turns clockwise; rows top first.
	/// </summary>
	static Color32[] RenderPage(string path, int page, double scale, int rotation, out int width, out int height)
	{
		byte[] bgra;
		int w, h;
		using (var doc = DocLib.Instance.GetDocReader(path, new PageDimensions(scale)))
		using (var reader = doc.GetPageReader(page))
		{
			w = reader.GetPageWidth();
			h = reader.GetPageHeight();
			// GetImage gives BGRA bytes, 4 per pixel.
			bgra = reader.GetImage();
		}
		var src = new Color32[w * h];
		for (int i = 0; i < src.Length; i++)
		{
			// Each channel is composited over white as c·a/255 + (255−a): a transparent pixel (a =
			// 0) turns white, and an opaque one keeps its color. Bytes 2, 1 and 0 are red, green
			// and blue.
			int a = bgra[i * 4 + 3], white = 255 - a;
			src[i] = new Color32((byte)((bgra[i * 4 + 2] * a + 255 * white) / 255), (byte)((bgra[i * 4 + 1] * a + 255 * white) / 255),
				(byte)((bgra[i * 4] * a + 255 * white) / 255), 255);
		}
		// Any count of quarter turns is brought into 0..3; for example, −1 becomes 3 and 5 becomes
		// 1.
		rotation = ((rotation % 4) + 4) % 4;
		if (rotation == 0)
		{
			width = w;
			height = h;
			return src;
		}
		// Odd turns swap width and height.
		width = (rotation & 1) == 1 ? h : w;
		height = (rotation & 1) == 1 ? w : h;
		var dst = new Color32[src.Length];
		for (int y = 0; y < h; y++)
			for (int x = 0; x < w; x++)
			{
				int dx, dy;
				// One clockwise turn sends (x, y) to (h−1−y, x); for example, in a 3×2 page the
				// top-left pixel lands at the top-right of the 2×3 result.
				if (rotation == 1) { dx = h - 1 - y; dy = x; }
				else if (rotation == 2) { dx = w - 1 - x; dy = h - 1 - y; }
				else { dx = y; dy = w - 1 - x; }
				dst[dy * width + dx] = src[y * w + x];
			}
		return dst;
	}

	/// <summary>The scale (pixels per point) that fits the page's longer side into limit, at most wanted.</summary>
	static double ScaleWithin(VectorDocumentPageDesc page, double wanted, int limit)
	{
		float longest = Mathf.Max(page.extents.x, page.extents.y);
		// A page with no size keeps the wanted scale; otherwise, for example, a wanted scale of 2
		// with a limit of 4096 for a 3000-point side gives about 1.37.
		return longest <= 0 ? wanted : Math.Min(wanted, limit / (double)longest);
	}

	/// <summary>
	/// Renders the view's page into the texture (the viewport): the page where the view puts it, the rest clear, the
	/// selected objects marked, the markups over it when asked.
	/// </summary>
	public void AsyncRenderDocument(string path, int page, Vector2 position, float zoom, int rotation, Texture texture, DocumentView view, bool renderMarkupsWithDocuments, bool flip, bool forceRedrawFullView)
	{
		VectorDocumentData data;
		var target = texture as Texture2D;
		// Needs a Texture2D and a parsed document with the page in range; otherwise it only logs a
		// warning.
		if (target == null || !documents.TryGetValue(path, out data) || page < 0 || page >= data.pagesDesc.Count)
		{
			Debug.LogWarning("Vector document is not parsed, nothing to render: " + path);
			return;
		}
		int tw = target.width, th = target.height;
		Rect rect = view.CurrentSheetRect(new Vector2(tw, th));
		Vector2 extents = view.Extents;
		// The scale is texture pixels per unit of the view's extents, capped so the rendered
		// page's longer side stays within ViewRenderLimit.
		double scale = ScaleWithin(data.pagesDesc[page], rect.width / Math.Max(1f, extents.x), ViewRenderLimit);
		// The key holds path, page, turn and the scale to 4 decimals. Panning keeps the key, so
		// only a change of zoom, page or turn renders anew.
		string key = string.Format("{0}|{1}|{2}|{3:F4}", path, page, rotation, scale);
		if (forceRedrawFullView || key != renderedKey)
		{
			renderedPixels = RenderPage(path, page, scale, rotation, out renderedWidth, out renderedHeight);
			renderedKey = key;
		}

		// Pixels outside the page's rect stay zero, which is clear.
		var pixels = new Color32[tw * th];
		int x0 = Mathf.Max(0, Mathf.FloorToInt(rect.xMin)), x1 = Mathf.Min(tw, Mathf.CeilToInt(rect.xMax));
		int y0 = Mathf.Max(0, Mathf.FloorToInt(rect.yMin)), y1 = Mathf.Min(th, Mathf.CeilToInt(rect.yMax));
		for (int y = y0; y < y1; y++)
		{
			// Nearest sampling at each pixel's center maps the rect onto the cached render,
			// clamped at the edges.
			int sy = Mathf.Clamp((int)((y + 0.5f - rect.yMin) / rect.height * renderedHeight), 0, renderedHeight - 1);
			// Without flip, row y of the top-down layout goes to texture row th−1−y, because
			// Texture2D stores the bottom row first.
			int row = flip ? y : th - 1 - y;
			for (int x = x0; x < x1; x++)
			{
				int sx = Mathf.Clamp((int)((x + 0.5f - rect.xMin) / rect.width * renderedWidth), 0, renderedWidth - 1);
				pixels[row * tw + x] = renderedPixels[sy * renderedWidth + sx];
			}
		}

		HashSet<string> selected;
		if (selections.TryGetValue(path, out selected) && selected.Count > 0)
			MarkSelection(path, page, rotation, rect, pixels, tw, th, flip, selected);

		if (renderMarkupsWithDocuments)
		{
			// markups sit in image widths over the image's bottom-left square (as MarkupManager places them)
			var origin = new Vector2(rect.xMin, rect.yMin + rect.height - rect.width);
			DrawMarkups(pixels, tw, th, flip, origin, new Vector2(rect.width, rect.width));
		}
		target.SetPixels32(pixels);
		// Apply uploads the written pixels to the GPU.
		target.Apply();
	}

	/// <summary>The words of a page with their ids and boxes in points (PdfPig reads them; y up from the bottom).</summary>
	static List<KeyValuePair<string, UglyToad.PdfPig.Content.Word>> ReadWords(string path, int page)
	{
		var words = new List<KeyValuePair<string, UglyToad.PdfPig.Content.Word>>();
		using (var doc = UglyToad.PdfPig.PdfDocument.Open(path))
		{
			int index = 0;
			// PdfPig numbers pages from 1, hence page + 1. Ids are "page:index" in GetWords order;
			// for example, "0:5" is the sixth word of the first page.
			foreach (var word in doc.GetPage(page + 1).GetWords())
				words.Add(new KeyValuePair<string, UglyToad.PdfPig.Content.Word>(string.Format("{0}:{1}", page, index++), word));
		}
		return words;
	}

	/// <summary>The id of the object (word) under the position, in points from the page's bottom left; null if none.</summary>
	public string TraceDocument(string path, int page, Vector2 position)
	{
		if (!IsDocumentParsed(path))
			return null;
		foreach (var pair in ReadWords(path, page))
		{
			var box = pair.Value.BoundingBox;
			// Edges count as inside, and the first word in order whose box holds the point wins.
			if (position.x >= box.Left && position.x <= box.Right && position.y >= box.Bottom && position.y <= box.Top)
				return pair.Key;
		}
		return null;
	}

	/// <summary>Selects or unselects objects by id; the next render marks the selected ones.</summary>
	public void AsyncChangeSelection(string path, List<KeyValuePair<string, bool>> selection)
	{
		HashSet<string> selected;
		if (!selections.TryGetValue(path, out selected))
			selections[path] = selected = new HashSet<string>();
		foreach (var pair in selection)
		{
			// Adding an id already present, or removing one that is absent, changes nothing.
			if (pair.Value)
				selected.Add(pair.Key);
			else
				selected.Remove(pair.Key);
		}
	}

	void MarkSelection(string path, int page, int rotation, Rect rect, Color32[] pixels, int tw, int th, bool flip, HashSet<string> selected)
	{
		// The page sizes in points from the parse turn the word boxes into fractions of the page.
		var size = documents[path].pagesDesc[page].extents;
		foreach (var pair in ReadWords(path, page).Where(p => selected.Contains(p.Key)))
		{
			var box = pair.Value.BoundingBox;
			// page points (y up) to the unturned page's fractions (y down), turned as the page is
			var corners = new[] { new Vector2((float)box.Left / size.x, 1f - (float)box.Top / size.y), new Vector2((float)box.Right / size.x, 1f - (float)box.Bottom / size.y) };
			for (int i = 0; i < 2; i++)
				for (int r = 0; r < ((rotation % 4) + 4) % 4; r++)
					corners[i] = new Vector2(1f - corners[i].y, corners[i].x);
			int xa = (int)(rect.xMin + Mathf.Min(corners[0].x, corners[1].x) * rect.width), xb = (int)(rect.xMin + Mathf.Max(corners[0].x, corners[1].x) * rect.width);
			int ya = (int)(rect.yMin + Mathf.Min(corners[0].y, corners[1].y) * rect.height), yb = (int)(rect.yMin + Mathf.Max(corners[0].y, corners[1].y) * rect.height);
			for (int y = Mathf.Max(0, ya); y <= Mathf.Min(th - 1, yb); y++)
				for (int x = Mathf.Max(0, xa); x <= Mathf.Min(tw - 1, xb); x++)
				{
					// Rows follow the same flip rule as the page pixels.
					int i = (flip ? y : th - 1 - y) * tw + x;
					pixels[i] = Blend(pixels[i], new Color32(0, 120, 255, 96));
				}
		}
	}

	/// <summary>Tells the log what the object is: its text and its box on the page.</summary>
	public void GetObjectDesc(string path, string id)
	{
		int page;
		// The page comes from the id's prefix, so an id without a numeric prefix logs nothing.
		if (!IsDocumentParsed(path) || id == null || !int.TryParse(id.Split(':')[0], out page))
			return;
		foreach (var pair in ReadWords(path, page).Where(p => p.Key == id))
			Debug.Log(string.Format("{0} {1}: '{2}' at {3}", path, id, pair.Value.Text, pair.Value.BoundingBox));
	}

	public void DoCreateMarkup(EMarkupType markupType, ref IntPtr handle)
	{
		// Handles count up from 1 and are not reused within this instance's life.
		handle = new IntPtr(++lastMarkupHandle);
		markups[handle] = new MarkupData { markupType = markupType };
	}

	public void DoUpdateMarkup(IntPtr handle, ref MarkupData data)
	{
		// Replaces the stored data, or adds it for an unknown handle.
		markups[handle] = data;
	}

	public void DoClearMarkup(IntPtr handle)
	{
		markups.Remove(handle);
	}
}
