/*
 * Takes screenshots with the visible markers hidden, optionally copying a region of the screen
 * into the captured texture. Take hides every visible marker and asks ScreenshotMaker for the
 * pixels asynchronously. HandleScreenShotCreated then either finishes at once or first runs
 * BakeRect on the singleton instance. On both paths, marker visibility is refreshed before the
 * caller's callback receives the texture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using aux;
using Marker = overrides.Marker;

public class MarkerScreenshot : MonoBehaviour
{
    /// <summary>
    /// Makes special screenshot with hiding all markers
    /// </summary>
    /// <param name="callback">called when screenshot is created</param>
    public static void Take(Action<Texture2D> callback, Rect guiRect)
    {
        //Get visible markers list
        List<Marker> markersToHide = Markers2.Instance.markers
            .FindAll(m => m.gameObj.IsVisible())
            .ConvertAll(m => m.gameObj);

        //Hide it
        Markers2.Instance.ToggleMarkersVisible(markersToHide, false);

        // guiRect travels through the closures so the asynchronous result knows which region to
        // bake.
        ScreenshotMaker.Instance.ReadPixelsAsync(s => HandleScreenShotCreated(s, guiRect, callback));
    }

    /// <summary>
    /// Shortcut for creation screenshot without GUI rect mode.
    /// </summary>
    /// <param name="callback">called when screenshot is created</param>
    public static void Take(Action<Texture2D> callback)
    {
        // An empty Rect has zero size, so HandleScreenShotCreated skips baking.
        Take(callback, new Rect());
    }

    private static void HandleScreenShotCreated(Texture2D screenshot, Rect guiRect, Action<Texture2D> callback)
    {
        Action resultCallback = () =>
        {
            // show markers after screenshot
            Markers2.Instance.RefreshMarkersVisibility();
            if (callback != null)
                callback.Invoke(screenshot);
        };

        // Baking needs a texture and a rect of positive size; otherwise the markers are restored
        // and the callback runs at once.
        if (screenshot != null && guiRect.width > 0 && guiRect.height > 0)
            Singleton<MarkerScreenshot>.Instance.StartCoroutine(BakeRect(screenshot, guiRect, resultCallback));
        else
            resultCallback();
    }

    /// <summary>
    /// Check if rect fits in screen and crop if needed
    /// </summary>
    /// <param name="rect">rect that should be cropped</param>
    /// <returns>cropped rect fits to screen</returns>
    public static Rect IntersectWithScreen(Rect rect)
    {
        Rect screen = new Rect(0, 0, Screen.width, Screen.height);
        return Intersect(rect, screen);
    }

    /// <summary>
    /// Return intersection of two rect objects
    /// </summary>
    /// <param name="rect">the first rectangle</param>
    /// <param name="borders">the second rectangle</param>
    /// <returns>intersection Rect of two rectangles</returns>
    public static Rect Intersect(Rect rect, Rect borders)
	{
		Rect intersection = new Rect(rect);
		// max is set before min, and each Rect setter keeps the opposite corner fixed. Rects that
		// do not overlap give a negative size, for example x from 0 to 10 against 20 to 30 gives a
		// width of -10, which BakeRect treats as nothing to bake.
		intersection.max = new Vector2(	Mathf.Min(rect.max.x, borders.max.x),
										Mathf.Min(rect.max.y, borders.max.y));
		
		intersection.min = new Vector2(	Mathf.Max(rect.min.x, borders.min.x),
										Mathf.Max(rect.min.y, borders.min.y));
		return intersection;
	}

    /// <summary>
    /// Bake passed rect onto passed texture
    /// </summary>
    /// <param name="texture">dest texture</param>
    /// <param name="rect">rect</param>
    /// <param name="onFinish">callback for baking result</param>
    public static IEnumerator BakeRect(Texture2D texture, Rect rect, Action onFinish = null)
    {
        // Waits until the frame, GUI included, has finished rendering before reading pixels.
        yield return new WaitForEndOfFrame();

        if (texture != null)
        {
            // Turns GUI coordinates, with the origin at top left, into the bottom-left pixel
            // coordinates that ReadPixels uses; y 100 and height 50 on a 1080 screen give 930.
            rect.y = Screen.height - rect.y - rect.height;
            rect = IntersectWithScreen(rect);

            if (rect.width > 0 && rect.height > 0)
            {
                int width = Mathf.RoundToInt(rect.width);
                int height = Mathf.RoundToInt(rect.height);

                // When the region matches the texture size, the pixels are read straight into the
                // texture at 0,0.
                if (width == texture.width && height == texture.height)
                {
                    texture.ReadPixels(rect, 0, 0);
                    texture.Apply();
                }
                else
                {
                    // Otherwise the region goes through a temporary RGB24 texture and is copied
                    // into the target at the same position; the temporary texture is then
                    // destroyed.
                    Texture2D texWithGUI = new Texture2D(width, height, TextureFormat.RGB24, false);
                    texWithGUI.ReadPixels(rect, 0, 0);
                    texture.SetPixels(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), width, height, texWithGUI.GetPixels());
                    texture.Apply();

                    UnityEngine.Object.Destroy(texWithGUI);
                }
            }
        }
        else
            Debug.LogWarning("Texture was null");

        // onFinish runs even when the texture is null, so the markers are always restored.
        if (onFinish != null)
            onFinish();
    }
}
