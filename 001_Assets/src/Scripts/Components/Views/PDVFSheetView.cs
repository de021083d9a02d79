/*
 * Shows a page of a vector document through a DocumentView that renders into a texture taken from
 * VectorDocumentProcessor and shown by img. Refresh opens a new DocumentView or reuses the current
 * one. Gestures, zoom buttons and focus calls change its Zoom and Position, and Update renders it
 * every frame while the view is visible. Markup containers form a stack: the last one added gets
 * position updates, and whether any of them has a texture sets bwtMode. OnResized records the
 * viewport size that the zoom and focus arithmetic depends on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using ui.dialogs.alert;
using UnityEngine;

public class PDVFSheetView : MonoBehaviour, ISheetView, IBasicSheetView, IGestureHandler, IVDPResizable
{
	[SerializeField]
	public iGUI.iGUIPanel panel;
	[SerializeField]
	private ui.common.Element img;
	/// <summary>
	/// Starts with an empty delegate so DoubleClick can raise it without a null check.
	/// </summary>
	public event Action OnDoubleClick = delegate{ };
	public Action OnPositionChanged { get; set; }
	
	private DocumentView docView;
	private UnityEngine.Vector3 lastMousePosition;
	/// <summary>
	/// Each wheel step or ZoomIn multiplies the zoom by this factor and ZoomOut divides by it, so
	/// zooming in and then out returns to the same zoom.
	/// </summary>
	private float zoomKf = 1.2f;
	private List<ISheetControl> mupContainer = new List<ISheetControl>();
	/// <summary>
	/// Viewport size stored by OnResized; it stays 0 until Start runs.
	/// </summary>
	private int prevWidth;
	private int prevHeight;

	private float savedZoom = 1;

	/// <summary>
	/// Making the view visible hides the image until the processor reports a finished render.
	/// </summary>
	public bool Visible{
		get{ return panel.enabled; }
		set {
			panel.enabled = value;
			if (value) 
				StartCoroutine(HideImageUntilRendered());
		}
	}
		

	IEnumerator HideImageUntilRendered(){
		img.enabled = false;
		yield return VectorDocumentProcessor.Instance.WaitForRendered();
		// The panel may have been hidden while waiting, so the image is enabled only if the panel
		// is still shown.
		if(panel.enabled)
			img.enabled = true;
	}

	public bool HackFlipped {get; set;}


	public bool IsPDVF()
	{
		return true;
	}

	/// <summary>
	/// Duplicates are ignored. Order matters because only the last container receives
	/// OnSheetPositionUpdated.
	/// </summary>
	public void SetMarkupContainer(ISheetControl _mupContainer)
	{
		if(!mupContainer.Contains(_mupContainer))
			mupContainer.Add(_mupContainer);
	}

	public void PopMarkupContainer(ISheetControl _mupContainer)
	{
		mupContainer.Remove(_mupContainer);
	}

	private void SheetPositionUpdated()
	{
		if(mupContainer.Count > 0)
			mupContainer[mupContainer.Count - 1].OnSheetPositionUpdated();
		if (OnPositionChanged != null)
			OnPositionChanged();
	}

	private void Awake()
	{
		// Closes the document view when the application quits.
		ApplicationQuitter.Instance.OnQuit += OnAppQuit; 
	}

	public void FitToScreen(UnityEngine.Rect fitRect)
	{
		if (docView == null)
			return;

		float zoom;
		UnityEngine.Vector2 offset;
		GetFitZoomAndOffset(fitRect, out zoom, out offset);

		docView.Zoom = zoom;
		docView.Position = offset;

		docView.InvalidateRender();
	}

	/// <summary>
	/// Zoom is the ratio between the document's initial width fitted to fitRect and its width
	/// fitted to the whole screen. The offset moves the view centre to fitRect's centre: with a
	/// 2000x1000 screen and a centre of (1200, 500), the offset is (200, 0).
	/// </summary>
	void GetFitZoomAndOffset(UnityEngine.Rect fitRect, out float zoom, out UnityEngine.Vector2 offset)
	{
		zoom = 1;
		offset = UnityEngine.Vector2.zero;

		if (docView == null)
			return;

		UnityEngine.Vector2 screenSize = new UnityEngine.Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height);
		UnityEngine.Vector2 loadedSheetSize = docView.InitialSize(screenSize);
		UnityEngine.Vector2 sheetSize = docView.InitialSize(fitRect.size);

		offset = fitRect.center - screenSize / 2;
		zoom = sheetSize.x / loadedSheetSize.x;
	}

	void Start()
	{
		// The texture and viewport size are acquired before the first frame renders.
		OnResized();
		VectorDocumentProcessor.Instance.SubscribeOnResized(this);
	}

	public void Refresh(string documentPath, int pageIdx, float zoom, UnityEngine.Vector2 offset, int rotation, Action onOpened = null)
	{
		if (onOpened == null)
			onOpened = delegate{ };
				
		// A new DocumentView is created when there is none or the path changed, and onOpened runs
		// from its open callback. For the same path the page, zoom, offset and rotation are
		// updated in place and onOpened runs at once.
		if (docView == null || docView.DocumentPath != documentPath)
		{
			if (docView != null)
				docView.Close();
			
			
			docView = new DocumentView(documentPath, pageIdx, zoom, offset, rotation, (d) => {
				onOpened();
			});

			docView.OnPositionChanged = SheetPositionUpdated;
		}
		else
		{
			docView.Page = pageIdx;
			docView.Zoom = zoom;
			docView.Position = offset;
			docView.SetRotation(rotation);

			onOpened();
		}
	}

	public void Clear()
	{
		Close();
	}

	public void MoveToPositionNow(UnityEngine.Vector2 pos)
	{
		if (docView == null)
			return;

		docView.Position = TransformRelative2Local(pos);
	}

	public void ToggleSectionCutShields(bool editMode)
	{

	}

	#region IGestureHandler implementation

	public bool BlockMouseDown(UnityEngine.Vector2 mouse)
	{

		return false;
	}

	public bool Click(UnityEngine.Vector2 mouse)
	{
		return true;
	}

	public bool DoubleClick(UnityEngine.Vector2 mouse)
	{
		OnDoubleClick ();
		return true;
	}

	public bool Press (UnityEngine.Vector2 mouse)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
		return true;
	}

	public bool Hover (UnityEngine.Vector2 mouse)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.eHAND);
		return true;
	}

	public bool DragStart (UnityEngine.Vector2 mouseFrom, UnityEngine.Vector2 delta)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
		Drag(mouseFrom, delta);
		return true;
	}

	public void Drag (UnityEngine.Vector2 mouseFrom, UnityEngine.Vector2 delta)
	{
		if (docView == null)
			return;

		// Screen y is inverted relative to the document, and the delta is divided by ScreenKffx2
		// before it is applied.
		delta.y = -delta.y;

		docView.DeltaPosition = delta / UnityHelpers.ScreenKffx2;
	}

	/// <summary>
	/// The full render is requested only when the drag ends.
	/// </summary>
	public void FinishDrag()
	{
		if (docView == null)
			return;

		docView.InvalidateRender();
	}

	public void MoveToPosition(UnityEngine.Vector2 pos)
	{
		StartCoroutine(MoveToPositionAnim(TransformRelative2Local(pos)));
	}

	/// <summary>
	/// Takes a point given as a fraction of the document rect, mirrors x, and returns it relative
	/// to the rect's centre. Example: a 1000x800 rect with pos (0.25, 0.5) gives x 0.75, so (750,
	/// 400) minus (500, 400) is (250, 0).
	/// </summary>
	UnityEngine.Vector2 TransformRelative2Local(UnityEngine.Vector2 pos)
	{
		pos.x = 1 - pos.x;

		UnityEngine.Rect t_rect = GetDocumentRect();
		UnityEngine.Vector2 sz = new UnityEngine.Vector2 (pos.x * (float)t_rect.width, pos.y * (float)t_rect.height);
 
		return (sz - t_rect.size * 0.5f);
	}

	public void SaveZoom()
	{
		if (docView == null)
			return;

		savedZoom = docView.Zoom;
	}

	public void RestoreZoom()
	{
		if (docView == null)
			return;
			
		// ChangeZoom takes a factor, so the ratio is passed: saved 2 and current 4 give 0.5.
		docView.ChangeZoom (savedZoom / docView.Zoom, UnityEngine.Vector2.zero);
		SheetPositionUpdated();
	}

	/// <summary>
	/// focusRect is in fractions of the sheet. The base zoom fits the sheet to the viewport along
	/// the side the focus area fills, and is then divided by the focus width or height: a focus
	/// 0.25 wide gives four times the base zoom.
	/// </summary>
	public void FocusOnRect(UnityEngine.Rect focusRect)
	{
		if (docView == null)
			return;

		UnityEngine.Vector2 sheetSize = docView.InitialSize(new UnityEngine.Vector2(prevWidth,prevHeight));
		float sheetAspect = sheetSize.x / sheetSize.y;
		float focusAspect = focusRect.width / focusRect.height;

		UnityEngine.Vector2 focusSize = new UnityEngine.Vector2(focusRect.width * sheetSize.x, focusRect.height * sheetSize.y);
		float fAspect = focusSize.x / focusSize.y;

		float viewAspec = (float)prevWidth/(float)prevHeight;
		float zoom;
		if (fAspect > viewAspec)
			zoom = sheetAspect > viewAspec ? 1 : prevWidth/sheetSize.x;
		else
			zoom = sheetAspect < viewAspec ? 1 : prevHeight/sheetSize.y;

		if (focusAspect > sheetAspect)
			zoom /= focusRect.width;
		else
			zoom /= focusRect.height;		

		docView.Zoom = zoom;
		UnityEngine.Vector2 offset = TransformRelative2Local(focusRect.center);
		docView.Position = offset;
	}

	/// <summary>
	/// Moves linearly over 0.4 s and stops if the document is closed meanwhile. It then sets the
	/// exact target and requests a render.
	/// </summary>
	IEnumerator MoveToPositionAnim (UnityEngine.Vector2 toPos)
	{
		if (docView == null)
			yield break;

		float time = 0.4f;
		float timeLeft = time;
		var startPos = docView.Position;
		while(timeLeft >= 0){
			var cur = UnityEngine.Vector2.Lerp (startPos, toPos, (1 - timeLeft/time));
			if (docView == null)
				yield break;

			docView.Position = cur;
			yield return null;
			timeLeft -= UnityEngine.Time.deltaTime;
		}

		yield return null;
		if(docView != null)
		{
			docView.Position = toPos;
			docView.InvalidateRender();
		}
	}

	#endregion

	public void HandleIssuesAreaChanged(int i)
	{
		
	}

	/// <summary>
	/// Returns a unit rect when no document is open.
	/// </summary>
	public UnityEngine.Rect GetDocumentRect()
	{
		if (docView == null)
			return new UnityEngine.Rect(0, 0, 1, 1);

		UnityEngine.Rect t_rect = docView.CurrentSheetRect(GetJustifiedImgSize());
		
		return t_rect;
	}

	UnityEngine.Rect GetJustifiedImgRect()
	{
		UnityEngine.Rect t_rect = img.getAbsoluteRect();
		return t_rect;
	}

	UnityEngine.Vector2 GetJustifiedImgSize()
	{
		return img.rect.size;
	}

	public float GetPointsWidth()
	{
		if (docView == null)
			return 1;
		return docView.GetPointsWidth();
	}

	/// <summary>
	/// The gesture value is a change in scale, so adding 1 turns it into a factor: 0 leaves the
	/// zoom unchanged.
	/// </summary>
	public bool ZoomGesture (UnityEngine.Vector2 center, float value)
	{
		Zoom(center, value + 1);

		return true;
	}

	public bool ZoomWheel (UnityEngine.Vector2 center, float value)
	{
		if (value > 0)
			Zoom (center, zoomKf);
		else
			Zoom (center, 1 / zoomKf);

		return true;
	}

	public void ZoomIn()
	{
		UnityEngine.Vector2 center = new UnityEngine.Vector2(prevWidth,prevHeight) * 0.5f;
		Zoom(center, zoomKf);
	}

	public void ZoomOut()
	{
		UnityEngine.Vector2 center = new UnityEngine.Vector2(prevWidth,prevHeight) * 0.5f;
		Zoom(center, 1 / zoomKf);

	}

	void Zoom(UnityEngine.Vector2 mouse, float value)
	{
		if (docView == null)
			return;

		UnityEngine.Rect t_rect = GetJustifiedImgRect ();
		// The mouse position is converted to an offset from the image centre, with y flipped using
		// the viewport height, so the zoom stays anchored under the pointer.
		UnityEngine.Vector2 mousePos = new UnityEngine.Vector2 (mouse.x - t_rect.width/2,
			-(mouse.y - prevHeight + t_rect.height + t_rect.position.y - t_rect.height / 2));

		docView.ChangeZoom (value, mousePos / UnityHelpers.ScreenKffx2);
	}

	#region IVDPResizable implementation

	/// <summary>
	/// The texture is acquired again and img resized to it, and the viewport size is stored for the
	/// zoom and focus arithmetic.
	/// </summary>
	public void OnResized ()
	{
		img.Image = VectorDocumentProcessor.Instance.AcquireTexture();
		img.setPositionAndSize(new UnityEngine.Rect(0, 0, img.Image.width, img.Image.height));

		if (docView != null)
			docView.InvalidateRender();
		
		prevWidth = VectorDocumentProcessor.Instance.ViewportWidth;
		prevHeight = VectorDocumentProcessor.Instance.ViewportHeight;
		
	}

	#endregion
		


	void Open()
	{
	}

	void Close()
	{
		if (docView == null)
			return;

		docView.Close();
		docView = null;
	}

	void OnAppQuit()
	{
		Close();
	}

	void Update()
	{
		if (!Visible || docView == null)
			return;

		VectorDocumentProcessor.Instance.CheckResized();

		// bwtMode is true only when no markup container has a texture of its own.
		bool bwtMode = !mupContainer.Exists(f => f.HasTexture());
		docView.RenderDocumentView(img.Image, bwtMode, HackFlipped);
	}
}
