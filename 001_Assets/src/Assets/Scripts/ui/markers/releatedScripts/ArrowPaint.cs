/*
 * Draws a screen-space arrow from three iGUI panels, a shaft and two heads, that share one
 * 9-sliced texture. The arrow is anchored at the end point and rotated to face back toward the
 * start.
 */
using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;

[System.Serializable]
public class ArrowPaint : MonoBehaviour {
	// Bottom part of an arrow
	[SerializeField]
	private   iGUIPanel arrow;
	// Left arrow head
	[SerializeField]
	private   iGUIPanel arrowLeft;
	// Right arrow head
	[SerializeField]
	private   iGUIPanel arrowRight;
	
	List<iGUIPanel> arrows;

    void Awake() {
		arrows = new List<iGUIPanel>();
		arrows.Add(arrow);
		arrows.Add(arrowLeft);
		arrows.Add(arrowRight);
	}
	// set arrow color
	public void SetColor(Color col) {
		arrow.color = col;
	}

	// set arrow textures
	public void SetTexture(Texture2D tex, float arrowHeadLen) {
		// Half the texture width serves as the border on every side and sets each panel to twice
		// that size; a 32-pixel texture gives a border of 16 and 32×32 panels.
		int offset = (int)((float)tex.width * 0.5f);

		arrow.setMargin (new RectOffset(-offset * 2, offset * 2, -offset, offset));

		foreach (var item in arrows) {
			item.setWidth((float)(offset * 2));
			item.setHeight((float)(offset * 2));
			
			item.style.border = new RectOffset(offset, offset, offset, offset);
			item.style.normal.background = tex;
		}

		arrowLeft.style.fixedWidth = arrowHeadLen;
		arrowRight.style.fixedWidth = arrowHeadLen;
	}
	// Change arrow position
	public void RefreshPos(Vector2 start, Vector2 end) {
		Vector2 v = end - start;

		arrow.setPosition(new Vector2(end.x, end.y));
		// The shaft is as long as the distance from start to end, but never shorter than its two
		// borders together.
		arrow.style.fixedWidth = Math.Max(v.magnitude, (float)(arrow.style.border.left * 2));
		// Adds 180 degrees to the direction angle, so the shaft extends from the end point back
		// toward the start.
		arrow.rotation = 180 + Mathf.Atan2(v.y, v.x)* Mathf.Rad2Deg;
	}    
}
