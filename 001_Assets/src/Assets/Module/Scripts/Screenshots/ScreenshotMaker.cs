/*
 * Captures what the attached camera renders into Texture2D images and turns them into JPEG
 * screenshots, previews and thumbnails for the loaded project. Every capture ends in
 * ReadPixels(Texture2D). It borrows a temporary RenderTexture and has RenderToTarget point the
 * camera at it and render once. The pixels are copied while that target is still active, and then
 * the camera's earlier state is restored. The coroutine paths first wait for WaitForEndOfFrame, so
 * the read happens after the frame is drawn; MakeThumb reads at once. Awake caches the camera that
 * every capture uses.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

[RequireComponent(typeof(AudioSource))]
[RequireComponent(typeof(Camera))]
public partial class ScreenshotMaker : MonoBehaviour
{
    #region fields
    private const int DEFAULT_SCREENSHOT_SIZE = 945;
    private Camera targetCamera;
    /// <summary>
    /// JPEG quality for the full screenshot. It is cast to int for EncodeToJPG, so any fraction is
    /// dropped.
    /// </summary>
    public float quality = 75.0f; // normal quality
    public float previewQuality = 90.0f; // preview quality

    /// <summary>
    /// Width of the preview in pixels. Its height follows the screenshot's ratio: a 1920x1080
    /// capture gives 128 * 1080 / 1920 = 72.
    /// </summary>
    public int previewWidth = 128;
    #endregion

    #region unity methods
    protected void Awake()
    {
        // Cached once here because RenderToTarget and ThumbSizes read it on every call.
        targetCamera = GetComponent<Camera>();
    }
    #endregion

    #region read pixels methods

    public void ReadPixelsAsync(Action<Texture2D> finishAction)
    {
        ReadPixelsAsync(Screen.width, Screen.height, finishAction);
    }

    public void ReadPixelsAsync(int width, int height, Action<Texture2D> finishAction)
    {
        // The work runs as a coroutine, so finishAction is called on a later frame, never before
        // this method returns.
        IEnumerator action = ReadPixels(width, height, finishAction);
        StartCoroutine(action);
    }

    private IEnumerator ReadPixels(Action<Texture2D> finishAction)
    {
        yield return StartCoroutine(ReadPixels(Screen.width, Screen.height, finishAction));
    }

    private IEnumerator ReadPixels(int width, int height, Action<Texture2D> finishAction)
    {
        // Returns without calling finishAction, so a caller waiting on the callback gets nothing
        // when the width or height is below 2.
        if(finishAction == null || width < 2 || height < 2) // Tex2D resolution can't be 0
        {
            yield break;
        }

        yield return new WaitForEndOfFrame();

        // This is null when rendering failed, and finishAction receives that null.
        Texture2D screenshot = ReadPixels(width, height);
        finishAction(screenshot);
    }

    private Texture2D ReadPixels() // call ONLY at endframe
    {
        // With a RenderTexture active, the capture takes that texture's size; otherwise it takes
        // the screen's size.
        int resWidth = RenderTexture.active != null ? RenderTexture.active.width : Screen.width;
        int resHeight = RenderTexture.active != null ? RenderTexture.active.height : Screen.height;

        return ReadPixels(resWidth, resHeight);
    }

    private Texture2D ReadPixels(int width, int height) // call ONLY at endframe
    {
        // RGB24 drops alpha. With no mipmaps, Apply only has to upload level zero.
        Texture2D screenshot = new Texture2D(width, height, TextureFormat.RGB24, false); // Not grey-scale, Not necessary to build mipmaps

        // On failure the empty texture is destroyed at once, and null is returned in its place.
        if (!ReadPixels(screenshot))
        {
            GameObject.DestroyImmediate(screenshot);
            screenshot = null;
        }

        return screenshot;
    }

    /// <summary>
    /// Renders one frame of targetCamera into texture and leaves the result there. Returns false
    /// for a null texture or when rendering throws.
    /// </summary>
    public bool RenderToTarget(RenderTexture texture) // for read
    {
        return RenderToTarget(texture, null);
    }

    /// <summary>
    /// finishAction runs while texture is both the active RenderTexture and the camera target. That
    /// is the only point at which it can read the rendered pixels.
    /// </summary>
    private bool RenderToTarget(RenderTexture texture, Action finishAction) // for read
    {
        if (texture == null)
            return false;

        // The enabled flag, exposure, active texture and target are all saved first, so the
        // finally block can put them back even if Render throws.
        bool cEnabled = targetCamera.enabled;

        ToneMapping toneMapping = targetCamera.GetComponent<ToneMapping>();
        float oldExposure = toneMapping != null ? toneMapping.exposure : 0.001f;

        RenderTexture oldActive = RenderTexture.active;
        RenderTexture oldTarget = targetCamera.targetTexture;

        try
        {
            targetCamera.enabled = true;
            // Exposure is forced to 1.0 for the capture only. The restore step applies the saved
            // value solely when a ToneMapping component exists.
            if (toneMapping != null)
                toneMapping.exposure = 1.0f;

            // Setting both the active texture and the target makes Render draw into texture and
            // lets Texture2D.ReadPixels in finishAction read from it.
            RenderTexture.active = texture;
            targetCamera.targetTexture = texture;
            targetCamera.Render();

            if (finishAction != null)
                finishAction();

            return true;
        }
        catch(Exception exception)
        {
            // An exception is logged and reported as false rather than passed on.
            DebugConsole.LogError("{0}", exception);
            return false;
        }
        finally
        {
            targetCamera.targetTexture = oldTarget;
            RenderTexture.active = oldActive;
            targetCamera.enabled = cEnabled;
            // Returns the camera's aspect to the screen's ratio after it drew into a texture of
            // another shape.
            targetCamera.ResetAspect();

            if (toneMapping != null)
                toneMapping.exposure = oldExposure;
        }
    }

    private bool ReadPixels(Texture2D texture) // for save
    {
        if (texture == null)
            return false;

        // The read is put in an action so it runs inside RenderToTarget, after Render and before
        // the old target is restored. The active texture at that point is rt, so the whole
        // temporary texture is copied at offset 0,0.
        Action pixels = () => {
            int resWidth = RenderTexture.active != null ? RenderTexture.active.width : Screen.width;
            int resHeight = RenderTexture.active != null ? RenderTexture.active.height : Screen.height;

            texture.ReadPixels(new Rect(0.0f, 0.0f, resWidth, resHeight), 0, 0);
            texture.filterMode = FilterMode.Point;
            // Uploads the copied pixels without mipmaps and keeps the texture readable, which
            // EncodeToJPG needs later.
            texture.Apply(false, false);
        };

        // Same size as the target, with a 24-bit depth buffer. It is released whether or not
        // rendering succeeded.
        RenderTexture rt = RenderTexture.GetTemporary(texture.width, texture.height, 24);
        bool success = RenderToTarget(rt, pixels);

        RenderTexture.ReleaseTemporary(rt);

        return success;
    }
    #endregion

    #region make screenshot
    private IEnumerator MakeScreenshot(string name)
    {
        yield return new WaitForEndOfFrame();
        Texture2D screenshot = ReadPixels();
        
        if(screenshot == null)
            yield break;

        // The sound plays only after a capture has succeeded.
        aux.Singleton<AudioPlayer>.Instance.PlayScreenShot();

        // Uses integer math: a 1280x720 capture gives 128 * 720 / 1280 = 72 rows.
        Texture2D preview = aux.TextureHelper.Resize(screenshot, previewWidth, previewWidth * screenshot.height / screenshot.width);
        var project = aux.Singleton<ProjectOpener>.Instance.LoadedProject;
        // Checked again because at least one frame has passed since SaveScreenshot checked it.
        if (project != null)
            project.Prj4_AddScreenshot(name, screenshot.EncodeToJPG((int)quality), preview.EncodeToJPG((int)previewQuality));
        yield return new WaitForEndOfFrame();
        GameObject.Destroy(preview);
        yield return new WaitForEndOfFrame();
        GameObject.Destroy(screenshot);
    }

    public void SaveScreenshot(string name)
    {
        // An empty name or a missing project ends the call before any capture starts.
        if (string.IsNullOrEmpty(name))
            return;

        if (aux.Singleton<ProjectOpener>.Instance.LoadedProject == null)
            return;

        StartCoroutine(MakeScreenshot(name));
    }

    public void UpdatePreview()
    {
        if (aux.Singleton<ProjectOpener>.Instance.LoadedProject == null)
            return;

        StartCoroutine(MakeProjectPreview());
    }

    /// <summary>
    /// Does the same capture as MakeScreenshot, but keeps only the preview. The preview becomes the
    /// project thumbnail at EncodeToJPG's default quality, not at previewQuality.
    /// </summary>
    private IEnumerator MakeProjectPreview()
    {
        yield return new WaitForEndOfFrame();

        Texture2D screenshot = ReadPixels();

        if (screenshot == null)
            yield break;

        Texture2D preview = aux.TextureHelper.Resize(screenshot, previewWidth, previewWidth * screenshot.height / screenshot.width);


        yield return new WaitForEndOfFrame();
        GameObject.Destroy(screenshot);

        // The JPEG bytes are wrapped in a stream before the preview texture is destroyed.
        MemoryStream stream_preview = new MemoryStream(preview.EncodeToJPG());
        GameObject.Destroy(preview);

        var project = aux.Singleton<ProjectOpener>.Instance.LoadedProject;

        if (project != null)
        {
            project.Prj4_UpdateTrumb(stream_preview, "image/jpeg", true);
        }
    }

    /// <summary>
    /// Returns JPEG bytes of a thumbnail sized by ThumbSizes. Unlike the other paths, it renders
    /// immediately instead of waiting for the end of the frame.
    /// </summary>
    public byte[] MakeThumb()
    {
        int width;
        int height;
        ThumbSizes(out width, out height);

        Texture2D screenshot = ReadPixels(width, height);
        var data = screenshot.EncodeToJPG();
        GameObject.Destroy(screenshot);

        return data;
    }

    /// <summary>
    /// The screen's longer side becomes 256 and the other side follows the camera's aspect.
    /// Landscape at aspect 1.6 gives 256x160; portrait at aspect 0.5625 gives 144x256.
    /// </summary>
    public void ThumbSizes(out int width, out int height)
    {
        if(Screen.width > Screen.height)
        {
            width = 256;
            height = (int)(width / targetCamera.aspect);
        }
        else
        {
            height = 256;
            width = (int)(targetCamera.aspect * height);
        }
    }
    #endregion
}
