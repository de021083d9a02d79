/*
 * Builds and sends a marker chat message made of typed text plus image, PDF or camera-photo
 * attachments held by a MarkerMessageContent. Pictures from disk are EXIF-rotated, shrunk to fit
 * 1024x768 if bigger, JPEG-encoded, checked against the upload size limit and given a 231x174
 * thumbnail; PDFs are only size-checked. Each becomes an AttachmentComment added to the content.
 * On send, attachments and then the text are gathered into one list, counted for statistics and
 * passed to the send event, and the content is cleared. The panel height follows the content,
 * capped by the container given to SetMaxHeightContainer.
 */
using UnityEngine;
using iGUI;
using System;
using ui.common;
using System.Collections.Generic;
using vim;
using Color = UnityEngine.Color;
using System.IO;

[RequireComponent(typeof(iGUIElement))]
public class ChatMessageController : MonoBehaviour {
	[SerializeField] public iGUIElement container;
    [SerializeField] iGUIElement message;
	[SerializeField] MarkerMessageContent content;
	[SerializeField] Element photoButton;
	[SerializeField] Element attachButton;
	[SerializeField] Element sendButton;

	iGUIElement maxHeightContainer;

	/// <summary>
	/// Fixed padding added above and below the text area when RefreshMessageMaxHeight computes the
	/// panel height.
	/// </summary>
	float top =  9f;
	float bottom = 48f;

	void Awake () {
		container = GetComponent<iGUIElement>();
		content.contentRepositioned += HandleContentRepositioned;
		content.enterPressed += OnSendClick;
		photoButton.clickCallback += GetPhoto;
		attachButton.clickCallback += GetAttachment;
		sendButton.clickCallback += OnSendClick;
	}

	void Start()
	{
		photoButton.setEnabled( PhotoTaker.HasCamera() );
	}

    public void SetMaxHeightContainer(iGUIElement elem)
    {
        maxHeightContainer = elem;
    }

	void HandleContentRepositioned ()
	{
		RefreshMessageMaxHeight();
	}

	void RefreshMessageMaxHeight ()
	{
		if (maxHeightContainer == null) return;

		var h = maxHeightContainer.getAbsoluteRect();
		// Distance from the container's top edge, clamped to the screen top, down to its bottom:
		// for y = -100 and height 600 this is 500, and for y = 50 it is 600.
		var ymax = Mathf.CeilToInt(h.y + h.height - Mathf.Max(h.y,0));

		// With areaHeight 100 the panel wants 9 + 100 + 48 = 157, but it never exceeds ymax.
		var height = Mathf.Min(top + content.areaHeight + bottom, ymax);
        message.setHeight(height);
        message.container.refreshRect();
	}

    System.Collections.IEnumerator CheckIfKeyboardIsOut() {
        // Polls every 5 seconds until a container is set. After that it compares the container's y
        // with the last seen value every second and recomputes the height only when it has moved.
        while (maxHeightContainer == null) {
            yield return new WaitForSeconds(5f);
        }
        var lastContainerY = maxHeightContainer.getAbsoluteRect().y;
        while (true) {
            var curPos = maxHeightContainer.getAbsoluteRect().y;
            var positionChanged = !Mathf.Approximately(lastContainerY, curPos);
            if (positionChanged) {
                lastContainerY = curPos;
                RefreshMessageMaxHeight();
            }
            yield return new WaitForSeconds(1f);
        }
    }

	void  GetPhoto() 
	{
		var c = aux.Singleton<PhotoTaker>.Instance;
		c.BeginInvoke(AddScreenShot);
	}

	void GetAttachment ()
	{
		var c = aux.Singleton<AttachPictureWindow>.Instance;
		c.BeginInvoke(AddAttachment, AttachPictureWindow.FilterMode.PICTURE_AND_PDF);
	}

	void AddAttachment (bool result, string path)
	{
		if (!result || string.IsNullOrEmpty (path))
			return;

		var path2 = path.ToLower();
		
		// The lower-cased name picks the handler, and any other extension is ignored. A failure
		// while loading is logged, not rethrown.
		if (path2.EndsWith(".jpg") || path2.EndsWith(".png"))
			try{ AddPicture(path); } catch(Exception e) { Debug.LogException(e); }
		else 
		if (path2.EndsWith(".pdf"))
			try{ AddPDF(path); } catch(Exception e) { Debug.LogException(e); }

	}

	void AddPicture(string path)
	{
		Texture2D t = LoadTexture(path);

		if (t.height == 0 ||  t.width == 0) {
			Destroy(t);
			return;
		}

		// If scaling made a new texture, the original is destroyed here; when no scaling was
		// needed, t1 is t and must stay alive.
		var t1 = FitTextureIfLarger(t, 1024, 768); // full resolution max 1024x768
		if (!object.ReferenceEquals(t1, t)) {
			Destroy(t);
		}

		if (t1.height == 0 ||  t1.width == 0) {
			Destroy(t1);
			return;
		}

		var data2 = t1.EncodeToJPG();
		// The limit is checked on the full-size JPEG only; the thumbnail is not counted.
		if (data2.Length > amazon.lib.Web.MAX_UPLOAD_SIZE) {
            ShowAttachmentTooLargeMsg();
			Destroy(t1);
			return;
		}

		var t2 = aux.TextureHelper.CropAndResize(t1, 231, 174); // small 231x174
		var memSmall = new MemoryStream( t2.EncodeToJPG() );
		var memBig = new MemoryStream( data2 );

		Destroy(t2);
		Destroy(t1);

		var mime = vim.Marker.BaseAttachmentComment.Mime[1];
		var from = aux.Singleton<services.AccountController>.Instance.UserEmail;
		var ac = new vim.Marker.AttachmentComment(from, mime , memBig.Length, Path.GetFileName(path), memBig, memSmall);
		
		content.AddAttach( new MarkerMessageContent.Attach(ac, MarkerMessageContent.eAttachType.IMG));
	}

	public static Texture2D LoadTexture(string path)
	{
		Texture2D t = null;

		var path2 = path.ToLower();

		// Only JPEG files have their EXIF orientation read. Three orientations get a rotated or
		// flipped copy and the decoded original is destroyed. Every other case leaves t null, so
		// the file is loaded as is below.
		if (path2.EndsWith(".jpg")) {
			var f = new FileInfo(path);
			var jpegInfo = ExifLib.ExifReader.ReadJpeg(f);
			Debug.Log("EXIF: " + jpegInfo.Orientation.ToString());
			switch (jpegInfo.Orientation) {
			case ExifLib.ExifOrientation.BottomRight:
			{
				var _t = LoadImage(path);
				t = Flip1(_t);
				Destroy(_t);
				break;
			}
			case ExifLib.ExifOrientation.RightTop:
			{
				var _t = LoadImage(path);
				t = RotateClockwise(_t);
				Destroy(_t);
				break;
			}
			case ExifLib.ExifOrientation.LeftBottom:
			{
				var _t = LoadImage(path);
				t = RotateConterClockwise(_t);
				Destroy(_t);
				break;
			}
			default:
				break;
			}
		}

		if (t == null) {
			var data = File.ReadAllBytes (path);
			// The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
			t = new Texture2D (2, 2);
			t.LoadImage (data);
		}

		return t;
	}

	void AddPDF(string path)
	{
		var pdfData = File.ReadAllBytes(path);
		if (pdfData.Length > amazon.lib.Web.MAX_UPLOAD_SIZE) {
            ShowAttachmentTooLargeMsg();
			return;
		}
		var pdfStr = new MemoryStream(pdfData);
		var mime = vim.Marker.BaseAttachmentComment.Mime[3];
		var from = aux.Singleton<services.AccountController>.Instance.UserEmail;
		var fileName = Path.GetFileName(path);
		var ac = new vim.Marker.AttachmentComment(from, mime , pdfStr.Length, fileName , pdfStr, null);
		content.AddAttach( new MarkerMessageContent.Attach(ac, MarkerMessageContent.eAttachType.PDF));

	}

	void AddScreenShot(bool result, Texture2D texture)
	{
		// Both the too-large path and the normal path destroy the given texture, so the caller
		// must not reuse it.
		if (!result || texture == null ||  texture.height == 0 ||  texture.width == 0)
			return;

		try
		{
		var data = texture.EncodeToJPG();
		if (data.Length > amazon.lib.Web.MAX_UPLOAD_SIZE) {
            ShowAttachmentTooLargeMsg();
			Destroy(texture);
			return;
		}

		var big = new MemoryStream(data);
		var small = aux.TextureHelper.CropAndResize(texture , 231,174);
		var mem2 = new MemoryStream( small.EncodeToJPG() );

		Destroy(small);
		Destroy(texture);

		var mime = vim.Marker.BaseAttachmentComment.Mime[1];
		var from = aux.Singleton<services.AccountController>.Instance.UserEmail;
		// Colons in the time are replaced by dots, so the generated file name contains none.
		var date = string.Format("{0:dd.MM.yyyy} {0:HH:mm:ss}", DateTime.Now).Replace(':','.');
		var fileName = 	string.Format("photo {0}.jpg", date); 
		var a = new vim.Marker.AttachmentComment(from, mime , big.Length, fileName , big, mem2);
		content.AddAttach( new MarkerMessageContent.Attach(a, MarkerMessageContent.eAttachType.PHOTO));
		}
		catch(Exception e)
		{
			Debug.LogException(e);
		}
	}

    public static void ShowAttachmentTooLargeMsg()
    {
        float maxUploadMegaBytes = amazon.lib.Web.MAX_UPLOAD_SIZE / 1048576f;
        aux.Trace.Warning(string.Format(aux.UserText.AttachmentTextSizeIsLimited, maxUploadMegaBytes));
    }

	public static Texture2D FitTextureIfLarger(Texture2D texture, int maxWidth, int maxHeight)
	{
		int width = texture.width;
		int height = texture.height;
		// The width is fitted first, then the height, keeping this aspect ratio so both limits
		// hold. For example, 2048x1024 becomes 1024x512, and 1000x1500 becomes 512x768.
		double d = 1.0 * width / height;

		bool hasChanged = false;

		if (width > maxWidth)
		{
			width = maxWidth;
			height = Convert.ToInt32(width / d);
			hasChanged = true;
		}

		if (height > maxHeight)
		{
			height = maxHeight;
			width = Convert.ToInt32(d * height);
			hasChanged = true;
		}
		
		if (hasChanged)
		{
			return ScaleTexture(texture, width, height);
		}
		else
		{
			// Returns the same object when no limit is exceeded; callers compare references to
			// decide whether to destroy the source.
			return texture;
		}
	}

	static Texture2D ScaleTexture(Texture2D source, int targetWidth, int targetHeight) 
	{
		Texture2D result = new Texture2D(targetWidth, targetHeight, source.format, true);
		
		Color[] rpixels = result.GetPixels(0);
		float incX = (1.0f / (float)targetWidth);
		float incY = (1.0f / (float)targetHeight);
		for (int px = 0; px < rpixels.Length; px++) 
		{
			// Each destination index px is split into column px % targetWidth and row px /
			// targetWidth, normalised to 0..1 and sampled bilinearly. For example, px 1030 at
			// width 1024 samples u = 6/1024 and v = 1/targetHeight.
			rpixels[px] = source.GetPixelBilinear(incX*((float)px%targetWidth), incY*((float)Mathf.Floor(px/targetWidth)));
		}
		result.SetPixels(rpixels,0);
		result.Apply();
		return result;
	}

	static Texture2D LoadImage(string path)
	{
		var data = File.ReadAllBytes (path);
		var result = new Texture2D (2, 2);
		result.LoadImage (data);
		return result;
	}

	static Texture2D RotateClockwise(Texture2D orig)
	{
		var dest = new Texture2D(orig.height, orig.width);
		for (int i=0; i<orig.width; ++i)
			for (int j=0; j<orig.height; ++j) {
				var pixel = orig.GetPixel(i, j);
				// Source (i, j) goes to (j, width - 1 - i) in a texture with swapped sides. In a
				// 4x3 image, the bottom-left pixel lands at (0, 3), the top-left of the 3x4
				// result.
				dest.SetPixel(j, orig.width - 1 - i, pixel);
			}
		dest.Apply(false, false);
		return dest;
	}

	static Texture2D RotateConterClockwise(Texture2D orig)
	{
		var dest = new Texture2D(orig.height, orig.width);
		for (int i=0; i<orig.width; ++i)
			for (int j=0; j<orig.height; ++j) {
				var pixel = orig.GetPixel(i, j);
				// Source (i, j) goes to (height - 1 - j, i). In a 4x3 image, the bottom-left pixel
				// lands at (2, 0), the bottom-right of the 3x4 result.
				dest.SetPixel(orig.height - 1 - j, i, pixel);
			}
		dest.Apply(false, false);
		return dest;
	}

	static Texture2D Flip1(Texture2D orig)
	{
		var dest = new Texture2D(orig.width, orig.height);
		for (int i=0; i<orig.width; ++i)
			for (int j=0; j<orig.height; ++j) {
				var pixel = orig.GetPixel(i, j);
				dest.SetPixel(orig.width - 1 - i, orig.height - 1 - j, pixel);
			}
		dest.Apply(false, false);
		return dest;
	}

	public string GetText ()
	{
		return content.GetText();
	}
	
	public void SetText (string text)
	{
		content.SetText(text);
	}

	void OnSendClick ()
	{
		var attaches = new List<vim.Marker.Comment>();

		int imgCount = 0, pdfCount = 0, photoCount = 0;
		foreach (var a in content.attaches) {
			// Attachments keep the order in which they were attached and are counted by type; the
			// statistics are recorded only after the empty check below.
			attaches.Add(a.attachEnvelope.attach);
			switch(a.attachEnvelope.type) {
			case MarkerMessageContent.eAttachType.IMG:
				++imgCount;
				break;
			case MarkerMessageContent.eAttachType.PDF:
				++pdfCount;
				break;
			case MarkerMessageContent.eAttachType.PHOTO:
				++photoCount;
				break;
			};
		}

		if (content.GetText() != string.Empty) {
			var acc = aux.Singleton<services.AccountController>.Instance.UserEmail;
			var textComment = new vim.Marker.TextComment(acc, content.GetText());
			// The text comment always comes after the attachments in the list.
			attaches.Add(textComment);
		}

		// With nothing to send, the content is left as is and no statistics are recorded.
		if (attaches.Count == 0) {
			return;
		}

		for (int i = 0; i < imgCount; ++i) {
			Statistics.AddStat(StatActionType.MARKER_ATTACHMENT_IMAGE);
		}
		for (int i = 0; i < pdfCount; ++i) {
			Statistics.AddStat(StatActionType.MARKER_ATTACHMENT_DOCUMENT);
		}
		for (int i = 0; i < photoCount; ++i) {
			Statistics.AddStat(StatActionType.MARKER_ATTACHMENT_PHOTO);
		}

		content.ClearOnSend();

		if( send != null )
			send(attaches);

		// Refocusing goes through a coroutine, so it runs after this frame, once the cleared
		// content is in place.
		StartCoroutine(SetFocusOnText());
	}

	System.Collections.IEnumerator SetFocusOnText () {
		yield return new WaitForSeconds(0f);
		content.SetFocusOnText();
	}

	System.Collections.IEnumerator UnfocusText () {
		yield return new WaitForSeconds(0f);
		content.UnfocusText();
		yield return new WaitForSeconds(0f);
		content.SetText(string.Empty);
	}

	public void Clear()
	{
		content.Clear();
	}

	public event Action<List<vim.Marker.Comment>> send;
}
