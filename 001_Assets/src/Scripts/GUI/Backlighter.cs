/*
 * Brightens the colors of one renderer's materials, optionally after a delay, and later puts the
 * original colors back. Backlight records a pending target and a countdown. Update runs the
 * countdown while the scene screen is showing. When it reaches zero, BacklightImpl restores the
 * previously lit renderer and tints the new one. Original colors are kept per material slot in
 * colorBackup, so only one renderer is lit at a time.
 */
using UnityEngine;

using application.logic;
using aux;

public partial class Backlighter : MonoBehaviour
{
    public float colorMultiplier = 1.8f;
    public Color colorOffset = new Color(1.8f, 1.8f, 1.8f);
    public float colorThreshold = 0.2f;
    public float alphaColorModifier = 0.5f;

    public float appearenceDelay = 0.3f;

    private Renderer backlighted;
    private Renderer target;

    private float delay;
    private Color[] colorBackup;

    public void Backlight(Renderer target)
    {
        Backlight(target, appearenceDelay);
    }

    /// <summary>
    /// Asking for the renderer that is already lit does nothing. Asking again for the pending
    /// target with a nonzero delay keeps the running countdown instead of restarting it. A zero
    /// delay lights the renderer immediately, even while not Active.
    /// </summary>
    public void Backlight(Renderer _target, float appearenceDelay)
    {
        if (backlighted == _target && target == _target)
            return;

        bool approximatelyZeroDelay = Mathf.Approximately(appearenceDelay, 0f);

        if (target == _target && !approximatelyZeroDelay)
            return;

        target = _target;
        delay = appearenceDelay;

        if (approximatelyZeroDelay)
            BacklightImpl(target);
    }

    public void Restore()
    {
        Restore(true);
    }

    public void Restore(bool checkActive)
    {
        // The pending target is cleared before the Active check, so a queued backlight is
        // cancelled even when the colors are left untouched.
        target = null;

        if (checkActive && !Active)
            return;

        if (backlighted == null)
            return;

        Restore(backlighted.materials);
        backlighted = null;
    }

    private void Update()
    {
        if (!Active)
        {
            if (!AcceptableState)
                Restore();
            return;
        }

        // This check runs before the countdown below, which clamps a negative remainder to zero.
        // Lighting therefore happens on the frame after that clamp.
        if (target != backlighted && Mathf.Approximately(delay, 0f))
            BacklightImpl(target);

        if (!Mathf.Approximately(delay, 0f))
        {
            if (delay > 0f)
            {
                delay -= Time.deltaTime;
            }
            else
            {
                delay = 0f;
            }
        }
    }

    private void BacklightImpl(Renderer target)
    {
        if (backlighted != null)
            Restore(backlighted.materials);

        backlighted = target;

        if (backlighted == null)
            return;

        Backlight(backlighted.materials);
    }

    /// <summary>
    /// Scales RGB and leaves alpha untouched, then adds a flat offset to near-black results. With
    /// the defaults, (0.5, 0.4, 0.3) becomes (0.9, 0.72, 0.54), whose sum of 2.16 is above 0.2, so
    /// no offset is added. Black stays (0, 0, 0), sums below 0.2, and becomes (1.8, 1.8, 1.8).
    /// </summary>
    private Color Backlight(Color value)
    {
        Color result = value;
        result.r *= colorMultiplier;
        result.g *= colorMultiplier;
        result.b *= colorMultiplier;

        if (result.r + result.g + result.b < colorThreshold)
        {
            result.r += colorOffset.r;
            result.g += colorOffset.g;
            result.b += colorOffset.b;
        }

        return result;
    }

    private void Backlight(Material[] materials)
    {
        if (materials == null || materials.Length == 0)
            return;

        // The backup is sized to the whole array so that index i matches material slot i. Slots
        // without _Color keep a default entry and are skipped again on restore.
        colorBackup = new Color[materials.Length];

        for (int i = 0; i < materials.Length; ++i)
        {
            Material mat = materials[i];
            if (!mat.HasProperty("_Color"))
                continue;

            colorBackup[i] = mat.color;

            mat.color = Backlight(mat.color);
        }
    }

    private void Restore(Material[] materials)
    {
        // Nothing is restored when the material count no longer matches the backup, because the
        // slots could not be paired.
        if (materials == null || colorBackup == null || materials.Length != colorBackup.Length)
            return;

        for (int i = 0; i < materials.Length; ++i)
        {
            Material mat = materials[i];
            if (!mat.HasProperty("_Color"))
                continue;

            mat.color = colorBackup[i];
        }
    }

    public bool Active
    {
        get
        {
            return
                enabled &&
                Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SCENE_SCREEN;
        }
    }

    /// <summary>
    /// Also counts the object info screen, so Update clears the highlight only when neither screen
    /// is current.
    /// </summary>
    public static bool AcceptableState
    {
        get
        {
            return
                Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SCENE_SCREEN ||
                Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.OBJECT_INFO_SCREEN;
        }
    }
}
