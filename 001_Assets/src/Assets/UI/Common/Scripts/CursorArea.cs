/*
 * Changes the mouse cursor around an iGUI element: areaCursor on hover, areaCursorPressed after a
 * left or right press over it, and defaultCursor elsewhere. Hover comes from the element's mouse
 * over and out callbacks, and Update handles presses and releases. Nothing changes until Enable is
 * called.
 */
using System;
using iGUI;
using aux;
using UnityEngine;

public class CursorArea : MonoBehaviour
{
	[SerializeField]
	public iGUIElement area;
	
	[SerializeField]
	private CursorData defaultCursor;
	
	[SerializeField]
	private CursorData areaCursor;
	
	[SerializeField]
	private CursorData areaCursorPressed;
	
	[Serializable]
	public class CursorData
	{
		public Texture2D texture;
		
		/// <summary>
		/// The pivot is a fraction of the texture size. For a 32x32 texture, (0.5, 0.5) puts the
		/// hotspot at (16, 16).
		/// </summary>
		public Vector2 pivot;
		
		public CursorData() : base()
		{
		}
	}
	
	private bool isMouseOverHandArea;
	
	private bool isActive;
	
	public CursorArea() : base()
	{
	}
	
	
	private void Start()
	{
		area.mouseOverCallback += (iGUIElement x) => 
		{
			if (!isActive)
			{
				return;
			}
			SetCursor(areaCursor);
			isMouseOverHandArea = true;
		};
		area.mouseOutCallback += (iGUIElement x) => 
		{
			// This runs even while inactive, so leaving the area always restores the default
			// cursor.
			isMouseOverHandArea = false;
			SetDefaultCursor();
		};
	}
	
	
	private void Update()
	{
		if (!isActive)
		{
			return;
		}
		if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
		{
			if (isMouseOverHandArea)
			{
				SetCursor(areaCursorPressed);
			}
		}
		if (Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1))
		{
			if (isMouseOverHandArea)
			{
				SetCursor(areaCursor);
			}
			else
			{
				SetDefaultCursor();
			}
		}
	}
	
	public void SetTextures(CursorData areaCursor, CursorData cursorTexturePressed, CursorData defaultTex)
	{
		defaultCursor = defaultTex;
		this.areaCursor = areaCursor;
		this.areaCursorPressed = cursorTexturePressed;
		// Re-enabling applies the new textures at once, chosen by where the mouse is now.
		if (isActive)
		{
			Disable();
			Enable();
		}
	}
	
	public void Enable()
	{
		isActive = true;
		// Hover is read from the mouse position because the hover callback ignores events while
		// inactive, leaving isMouseOverHandArea unset.
		if (area.rect.Contains(UnityHelpers.Camera3dMousePosition))
		{
			SetCursor(areaCursor);
			isMouseOverHandArea = true;
		}
		else
		{
			SetDefaultCursor();
		}
	}
	
	public void Disable()
	{
		isActive = false;
		isMouseOverHandArea = false;
		SetDefaultCursor();
	}
	
	private void SetCursor(CursorData data)
	{
		// A null texture falls back to the system cursor; otherwise a software cursor is forced.
		var cursorTexture = data.texture;
		if (cursorTexture != null)
		{
			Cursor.SetCursor(cursorTexture, new Vector2(cursorTexture.width * data.pivot.x, cursorTexture.height * data.pivot.y), CursorMode.ForceSoftware);
		}
		else
		{
			Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
		}
	}
	
	private void SetDefaultCursor()
	{
		SetCursor(defaultCursor);
	}
}
