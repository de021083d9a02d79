using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Vector documents (the sheets' PDF files) for DocumentView: parses, renders and traces them through the native
/// vector document library, and keeps the markups drawn over them. That library is not part of this build:
/// a document is never parsed here, so its views stay not ready and draw nothing; markups are kept all the same.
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

	public struct MarkupData
	{
		public EMarkupType markupType;
	}

	private static VectorDocumentProcessor instance;

	private readonly Dictionary<string, VectorDocumentData> documents = new Dictionary<string, VectorDocumentData>();
	private readonly Dictionary<IntPtr, MarkupData> markups = new Dictionary<IntPtr, MarkupData>();
	private int lastMarkupHandle;

	public static VectorDocumentProcessor Instance
	{
		get { return instance ?? (instance = new VectorDocumentProcessor()); }
	}

	public static void CloseInstance()
	{
		if (instance == null)
			return;
		instance.documents.Clear();
		instance.markups.Clear();
		instance.IsOpen = false;
		instance = null;
	}

	public bool IsOpen { get; private set; }

	public void Open()
	{
		IsOpen = true;
		Debug.Log("Vector documents: no native library in this build, documents will not be parsed");
	}

	public bool IsDocumentParsed(string path)
	{
		return path != null && documents.ContainsKey(path);
	}

	public void AsyncRequestParseDocument(string path, Action<List<VectorDocumentPageDesc>> onParsed)
	{
		VectorDocumentData data;
		if (documents.TryGetValue(path, out data))
		{
			onParsed(data.pagesDesc);
			return;
		}
		Debug.LogWarning("Vector document cannot be parsed (no native library): " + path);
	}

	public void AsyncCloseDocument(string path)
	{
		documents.Remove(path);
	}

	public void AsyncRenderDocument(string path, int page, Vector2 position, float zoom, int rotation, Texture texture, DocumentView view, bool renderMarkupsWithDocuments, bool flip, bool forceRedrawFullView)
	{
		if (!IsDocumentParsed(path))
			Debug.LogWarning("Vector document is not parsed, nothing to render: " + path);
	}

	public string TraceDocument(string path, int page, Vector2 position)
	{
		return null;
	}

	public void AsyncChangeSelection(string path, List<KeyValuePair<string, bool>> selection)
	{
	}

	public void GetObjectDesc(string path, string id)
	{
	}

	public void DoCreateMarkup(EMarkupType markupType, ref IntPtr handle)
	{
		handle = new IntPtr(++lastMarkupHandle);
		markups[handle] = new MarkupData { markupType = markupType };
	}

	public void DoUpdateMarkup(IntPtr handle, ref MarkupData data)
	{
		markups[handle] = data;
	}

	public void DoClearMarkup(IntPtr handle)
	{
		markups.Remove(handle);
	}
}
