/*
 * Writes a float slider's value into this label whenever the slider changes, either raw or as a
 * clamped whole percentage.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUILabel))]

public class iActionValueChangedSlider : iGUIAction
{
    private iGUILabel info;
    public bool showAsAPecentage = true;

    void Awake()
    {
        info = GetComponent<iGUILabel>();
    }

    public override void act(iGUIElement caller)
    {
        iGUIFloatHorizontalSlider slider = caller as iGUIFloatHorizontalSlider;
        if (slider != null)
        {
            // E.g. min 0, max 2, value 0.5 gives 25; the percentage is rounded to an int, clamped
            // to 0..100, and both modes print without decimals.
            float value = showAsAPecentage ? System.Convert.ToInt32((slider.value - slider.min) / (slider.max - slider.min) * 100) : slider.value;
            value = showAsAPecentage ? System.Math.Max(0, System.Math.Min(value, 100)) : value;
            info.label.text = string.Format("{0:##0}", value);
        }
    }
}
