/*
 * Pans and zooms an iGUIImage inside its container in response to gestures. The element's scale
 * pivots on its rect center, so GetImgPosition and GetImgSize work out the visible rectangle from
 * the unscaled rect and the scale. Zoom moves the element so that the point under the cursor stays
 * in place. FitTo shrinks oversized images and centers them, and GetProps and ApplyPosition save
 * and restore the view. Every gesture is consumed.
 */
using UnityEngine;
using iGUI;
using System;

public class ImageGestureHandler : MonoBehaviour, IGestureHandler
{
    public event Action OnDoubleClick;


	public class ImgProps
	{
		public Vector2 position;
		public float scale;
		public Vector2 absoluteOffset;

		public ImgProps(Vector2 offset, float scale, Vector2 absoluteOffset)
        {
			position = offset;
			this.scale = scale;
			this.absoluteOffset = absoluteOffset;
		}
	}

	[SerializeField]
	iGUIImage image;

	/// <summary>
	/// Each wheel step and each ZoomIn or ZoomOut call multiplies the scale by this factor or by
	/// its inverse.
	/// </summary>
	float zoomKf = 1.2f;
	float maxZoom = 50f;
	float minZoom = 0.2f;

    public virtual bool BlockMouseDown(Vector2 mouse)
	{
        return false;
    }

	public void Reset(Vector2 size, float scale)
	{ 
		image.scale = new Vector2(scale, scale);
		image.setWidth(size.x);
		image.setHeight(size.y);
	}

	public void Fit()
	{
		FitTo(image.container.rect.size);
	}

	public void ApplyPosition(ImgProps props)
	{
		// Props hold the position relative to the container and the container's absolute position
		// when they were taken. Adding the difference keeps the image at the same screen spot if
		// the container has moved.
		Vector2 offset = props.absoluteOffset - image.container.getAbsoluteRect().position;
		image.setPosition(props.position + offset);
		image.scale = new Vector2(props.scale, props.scale);
		image.container.refreshRect();
    }

	public void FitTo(Vector2 holderSize) 
	{
		
        float fitScale = 1f;	   
		Vector2 imageSize = new Vector2(
			image.image.width,
			image.image.height);
		Vector2 pos = Vector2.zero;

		// Only oversized images are scaled. For example, a 400x200 image in a 300x300 holder has
		// the higher aspect ratio, so it is fitted by width with scale 0.75.
		if (imageSize.x > holderSize.x || imageSize.y > holderSize.y) {
			float imageAspectRatio = imageSize.x / imageSize.y;
			float holderAspectRatio = holderSize.x / holderSize.y;

			if (holderAspectRatio > imageAspectRatio) {
				fitScale = holderSize.y / imageSize.y;
			} else {
				fitScale = holderSize.x / imageSize.x;
			}
		} 	
		image.scale = new Vector2(fitScale, fitScale);

		// Centers the unscaled rect, giving (-50,50) in the example above; since the scale pivots
		// on the center, the scaled image is centered as well.
		pos = (holderSize - imageSize) * 0.5f;
 		
		pos = checkPositionForSmallVaules(pos, Vector2.zero);

		image.setPosition(pos);
		image.container.refreshRect();
        
    }

    private Vector2 checkPositionForSmallVaules(Vector2 pos, Vector2 delta)
    {
        // Coordinates within 2 px of zero snap to +2 or -2 by the sign of delta, or to 0 when
        // delta is zero; e.g. x 1.3 with delta.x -0.5 becomes -2.
        if (pos.x >= -2f && pos.x <= 2f)
        {
            if (delta.x > 0)
                pos.x = 2f;
            else if (delta.x < 0)
                pos.x = -2f;
            else
                pos.x = 0f;
        }
        if (pos.y >= -2f && pos.y <= 2f)
        {
            if (delta.y > 0)
                pos.y = 2f;
            else if (delta.y < 0)
                pos.y = -2f;
            else
                pos.y = 0f;
        }

        return pos;
    }
    
    public Rect GetRect()
	{
		return new Rect(GetImgPosition(), GetImgSize());
	}

	public ImgProps GetProps()
	{
		return new ImgProps(image.positionAndSize.position, image.scale.x, image.container.getAbsoluteRect().position);
	}

	public bool ZoomGesture(Vector2 center, float value)
	{
        center.y = Screen.height - center.y;
		// A pinch value of 0.1 scales by 1.1.
		Zoom(center, value + 1f);
		return true;
	}

	public bool ZoomWheel(Vector2 center, float value)
	{
        center.y = Screen.height - center.y;
		// Only the sign of the wheel value matters.
		if (value > 0)
        {
			Zoom(center, zoomKf);
		}
		else
        {
			Zoom(center, 1f / zoomKf);
		}
		return true;
	}

	public void ZoomIn()
	{
		Vector2 mousePos = GetImgPosition() + GetImgSize() * 0.5f;
		Zoom(mousePos, zoomKf);
	}

	public void ZoomOut()
	{
		Vector2 mousePos = GetImgPosition() + GetImgSize() * 0.5f;
		Zoom(mousePos, 1f / zoomKf);
	}


	Vector2 GetImgPosition()
	{
		Rect rect = image.positionAndSize; 
		Vector2 position = rect.position;
		// Rect at (0,0) sized 100x100 at scale 2 is visible from (-50,-50).
		position += (1f - image.scale.x) * rect.size * 0.5f;
		return position;
	}

	Vector2 GetImgSize()
	{
		Vector2 size = image.positionAndSize.size;
		return size * image.scale.x;
	}

	void DeltaImgPosition(Vector2 delta)
	{ 
		Vector2 pos = image.positionAndSize.position + delta;

        pos = checkPositionForSmallVaules(pos, delta);

        image.setPosition(pos);
	}
	
	void Zoom(Vector2 mousePosInPicCoords, float value)
	{
		float scale = image.scale.x * value;
		// Reduces the factor so the new scale stays within [minZoom, maxZoom].
		if (scale > maxZoom)
        {
			value = maxZoom / image.scale.x;
		}
		else if (scale < minZoom)
        {
			value = minZoom / image.scale.x;
		}
		Vector2 imgPos = mousePosInPicCoords - GetImgPosition();
		Vector2 zoomedPos = imgPos * value;
		Vector2 corr = 0.5f * (1f - value) * GetImgSize();
		// Example: at scale 1 with rect (0,0,100,100), cursor (0,0) and value 2, corr is (-50,-50)
		// and change is (50,50), which keeps the visible corner at the cursor.
		Vector2 change = imgPos - zoomedPos - corr;

		image.scale *= value;
		DeltaImgPosition(change);
		image.container.refreshRect();
	}

	// IGestureHandler
	public bool Click(Vector2 mouse)
	{
		return true;
	}

	public bool DoubleClick(Vector2 mouse)
	{
        if (OnDoubleClick != null)
        {
            OnDoubleClick();
        }
        return true;
	}

	public bool Press(Vector2 mouse)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
		return true;
	}

	public bool Hover(Vector2 mouse)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.eHAND);
		return true;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		return true;
    }

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		// Screen y grows upward while the image position grows downward.
		delta.y = -delta.y;
		DeltaImgPosition(delta);
    }

	public void FinishDrag()
	{
    }
}
