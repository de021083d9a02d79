/*
 * Screenshot messages: a capture request with quality options, the resulting texture, and switches
 * for the watermark and the capture sound.
 */
using UnityEngine;

public class TakeScreenShot : EventBase<TakeScreenShot>
{
	// Where should the shot be saved? When <code>internalUse</code> is <code>false</code> is ignored.
	public bool internalUse = false;
	// Quality for saving with JPEG. 100 value means best quality, no compression.
	public float							m_fQuality = 100;
	// Get or set the quality of JPEG image to be saved.
	public int								Quality { get; set; }
}

public class ScreenShotTaken : EventBase<ScreenShotTaken>
{
	/// <summary>
	/// Null by default, so a receiver checks it before reading the image.
	/// </summary>
	public Texture2D						m_texScreenShot = null;
}

public class PlaceWaterMarkOnScreenShotEvent : EventBase<PlaceWaterMarkOnScreenShotEvent>
{
	// Flag to determine whether to place water mark on screen shot event.
	public bool placeWaterMark = true;
}

public class PlayAudioTakeScreenShot : EventBase<PlayAudioTakeScreenShot>
{
	public bool playAudioTakeScreenShot = true;
}
