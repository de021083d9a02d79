/*
 * Shows the camera height in feet and metres on the label. The text is updated when the stored
 * setting changes and, if a slider is assigned, while the slider moves.
 */
using iGUI;
using UnityEngine;

using aux;

[RequireComponent(typeof(iGUILabel))]
public class CameraHeightUpdater : MonoBehaviour
{
    public                  iGUIFloatHorizontalSlider       slider;

    private                 iGUILabel                       info;

    void Start()
    {
        info = GetComponent<iGUILabel>();
        // Subscribed here and removed in OnDestroy, so the settings object stops calling this
        // label once it is destroyed.
        Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += UpdateValue;

        UpdateValue(Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight);

        if (slider != null)
        {
            slider.valueChangeCallback += delegate(iGUIElement element) { UpdateValue(slider.value); };

        }
    }

    void OnDestroy()
    {
        Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged -= UpdateValue;
    }

    void UpdateValue(float value)
    {
        // The value is treated as feet and divided by 3.28084 feet per metre: 10 shows as "10.00
        // ft / 3.05 m".
        info.label.text = string.Format("{0:0.00} ft / {1:0.00} m", value, value / 3.28084f);
    }
}
