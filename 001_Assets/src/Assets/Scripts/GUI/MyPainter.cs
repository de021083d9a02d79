/*
 * Paints or erases strokes on a texture by following left-button drags over an iGUI image. Init
 * supplies the image, SetBlockContainers supplies the overlays that stop a stroke from starting,
 * and SetTextureForEdit supplies the textures and turns painting on. Update does nothing until
 * painting is enabled with both textures set. Each frame it turns the pointer into texture pixels
 * and draws a segment from the last frame's point to the current one, so a drag becomes a chain of
 * short lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using iGUI;

public class MyPainter : MonoBehaviour
{
	public event Action OnDraw;
	
	[NonSerialized]
	private iGUIImage guiImg;
	private MyDrawing.Samples AntiAlias = MyDrawing.Samples.Samples4;
	private Vector2 dragStart, dragEnd, preDrag;
	private float zoom = 1f;
	
	private Texture2D sourceTexture;
	private Texture2D currentTexture;
	private bool paintingEnabled;
	private Color color = Color.black;
	
	[SerializeField]
	private float brushRad = 5;
	[SerializeField]
	private float brushHardness = 5;
	[SerializeField]
	private float erazerRad = 20;
	[SerializeField]
	private float erazerHardness = 2;
	[NonSerialized]
	private bool _erazerMode;
	public bool IsErazerMode { get {return _erazerMode;} }

	/// <summary>
	/// Must be set before the first click, since Update calls Exists on it.
	/// </summary>
	private List<iGUIContainer> blockContainers;
	
	public void SetBlockContainers(List<iGUIContainer> blockContainers)
	{
		this.blockContainers = blockContainers;
	}
	
	public void SetBrush(float r, float hardness)
	{
		brushRad = r;
		brushHardness = hardness;
	}
	
	public void SetErazerBrush(float r, float hardness)
	{
		erazerRad = r;
		erazerHardness = hardness;
	}
	
	public void Init(iGUIImage guiImg)
	{
		this.guiImg = guiImg;
	}
	
	public void ToggleErazer(bool erazer)
	{
		_erazerMode = erazer;
	}
	
	public void Enable()
	{
		paintingEnabled = true;
	}
	
	public void Disable()
	{
		paintingEnabled = false;
	}
	
	public void SetColor(Color color)
	{
		this.color = color;
	}
	
	public void SetTextureForEdit(Texture2D sourceTexture, Texture2D currentTexture)
	{
		dragEnd = Vector2.zero;
		preDrag = Vector2.zero;
		this.sourceTexture = sourceTexture;
		this.currentTexture = currentTexture;
		Enable();
	}
	
	void Update()
	{
		if (!paintingEnabled || sourceTexture == null || currentTexture == null)
		{
			return;
		}
		
		Vector2 mouse = (Vector2) Input.mousePosition;
		// Input.mousePosition has its origin at the bottom left; flipping y matches the top-left
		// origin used by getAbsoluteRect.
		mouse.y = Screen.height - mouse.y;

		Rect r = guiImg.getAbsoluteRect();

		if (Input.GetMouseButtonDown(0))
		{
			bool blocked = blockContainers.Exists(c => c.enabled && c.getAbsoluteRect().Contains(mouse)); 
			
			if (!blocked && r.Contains(mouse))
			{
				// The local point has its y flipped back and is divided by zoom. Example: rect
				// (100, 50, 400, 300), zoom 1 and pointer (150, 80) give (50, 30), then y = 300 -
				// 30, so the result is (50, 270).
				dragStart = mouse-new Vector2(r.x, r.y);
				dragStart.y = r.height - dragStart.y;
				dragStart.x = Mathf.Round(dragStart.x / zoom);
				dragStart.y = Mathf.Round(dragStart.y / zoom);
				dragEnd = mouse-new Vector2(r.x, r.y);
				// Clamped to the image so that a drag leaving it keeps drawing along the edge.
				dragEnd.x = Mathf.Clamp(dragEnd.x, 0, r.width);
				dragEnd.y = r.height - Mathf.Clamp(dragEnd.y, 0, r.height);
				dragEnd.x = Mathf.Round(dragEnd.x / zoom);
				dragEnd.y = Mathf.Round(dragEnd.y / zoom);
				
				if (_erazerMode)
				{
					// A 0.1 pixel segment stamps a single dot at the press point.
					Eraze(dragEnd, dragEnd + new Vector2(0.1f, 0));
				}
				else
				{
					Brush(dragEnd, dragEnd + new Vector2(0.1f, 0));
				}
			}
			else
			{
				// A zero dragStart means no stroke is under way; the held and released branches
				// check for it.
				dragStart = Vector3.zero;
			}
		}

		if (Input.GetMouseButton(0))
		{
			if (dragStart == Vector2.zero) return;
			
			dragEnd = mouse-new Vector2(r.x, r.y);
			dragEnd.x = Mathf.Clamp(dragEnd.x, 0, r.width);
			dragEnd.y = r.height - Mathf.Clamp(dragEnd.y, 0, r.height);
			dragEnd.x = Mathf.Round(dragEnd.x / zoom);
			dragEnd.y = Mathf.Round(dragEnd.y / zoom);
			
			if (_erazerMode)
			{
				// Draws from the last frame's point; when the pointer has not moved, both ends are
				// equal.
				Eraze(dragEnd, preDrag);
			}
			else
			{
				Brush(dragEnd, preDrag);
			}
		}
		
		if (Input.GetMouseButtonUp(0))
		{
			if (dragStart != Vector2.zero)
			{
				dragStart = Vector2.zero;
				dragEnd = Vector2.zero;
			}
		}
		
		// Remembered for the next frame. After release both points are zero, so the next stroke
		// starts without a link to the previous one.
		preDrag = dragEnd;
	}
	
	private void Eraze(Vector2 p1, Vector2 p2)
	{
		// NumSamples is set on the MyDrawing class, so it is set again before every draw.
		MyDrawing.NumSamples = AntiAlias;
		
		// A zero end point means there is no previous point, so a dot is drawn at p1.
		if (p2 == Vector2.zero)
			p2 = p1;
		
		MyDrawing.Eraze(p1, p2, erazerRad, erazerHardness, currentTexture, sourceTexture);
		// Apply uploads the edited pixels so that the change shows.
		currentTexture.Apply();
	}
	
	private void Brush(Vector2 p1, Vector2 p2)
	{
		MyDrawing.NumSamples = AntiAlias;
		
		if (p2 == Vector2.zero)
			p2 = p1;
		
		MyDrawing.PaintLine(p1, p2, brushRad, color, brushHardness, currentTexture);
		currentTexture.Apply();
		
		// OnDraw fires only when the segment has length, so holding the pointer still does not
		// raise it.
		if (p1 != p2 && OnDraw != null)
		{
			OnDraw();
		}
	}
}
