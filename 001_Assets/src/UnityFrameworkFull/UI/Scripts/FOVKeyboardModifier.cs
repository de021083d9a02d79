/*
 * Changes the field of view from the keyboard while the scene, track recorder or settings screen
 * is current. Each frame it reads the stored FOV, then either steps it by one hundredth of the
 * slider's range or resets it to the default. It writes the result back clamped to the slider's
 * limits.
 */
using iGUI;
using UnityEngine;

using aux;
using application.logic;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class FOVKeyboardModifier : MonoBehaviour
{
    private                 iGUIFloatHorizontalSlider       slider;

    private                 float                           deltaFOV            = 0.1f;
    /// <summary>
    /// Update checks these keys in the order increase, decrease, default, and only the first key
    /// held takes effect.
    /// </summary>
    private                 KeyCode                         increaseFOV         = KeyCode.Minus;
    private                 KeyCode                         decreaseFOV         = KeyCode.Equals;
    private                 KeyCode                         defaultFOV          = KeyCode.Alpha0;

    void Start()
    {
        slider                  = GetComponent<iGUIFloatHorizontalSlider>();
        // For example, a slider from 30 to 90 gives a step of 0.6 for each frame the key is held.
        deltaFOV                = (slider.max - slider.min) / 100.0f;
    }

    public bool Active
    {
        get { return Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SCENE_SCREEN ||
                     Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.TRACK_RECORDER_SCREEN ||
                     Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SETTINGS_SCREEN; }
    }

    void Update()
    {
        if (!Active)
            return;

        float currentFOV = Singleton<SettingsService>.Instance.CurrentSettings.FOV;

        if (Input.GetKey(increaseFOV))
        {
            currentFOV += deltaFOV;
        }
        else if (Input.GetKey(decreaseFOV))
        {
            currentFOV -= deltaFOV;
        }
        else if (Input.GetKey(defaultFOV))
        {
            currentFOV = Singleton<SettingsService>.Instance.DefaultSettings.FOV;
        }

        // Written on every active frame, even with no key held, and clamped to the slider: at 89.8
        // with a step of 0.6, holding increase gives 90, not 90.4.
        Singleton<SettingsService>.Instance.CurrentSettings.FOV = Mathf.Clamp(currentFOV, slider.min, slider.max);
    }
}
