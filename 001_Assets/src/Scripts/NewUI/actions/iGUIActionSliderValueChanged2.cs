/*
 * Resizes this element to show a slider's fill: the width for a horizontal slider, the height for
 * a vertical one. The size is in proportion to where the value sits between min and max, and never
 * below minShortSize. Awake applies it once with this element as the source, which does something
 * only if the element is itself one of these sliders. After that, act receives the slider as
 * caller and resizes this element.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIElement))]
public class iGUIActionSliderValueChanged2 : iGUIAction
{
    [SerializeField]
    private float minShortSize = 30;

    private iGUIElement target;

    void Awake()
    {
        target = GetComponent<iGUIElement>();
        UpdateUI(target);
    }

    public override void act(iGUIElement caller)
    {
        UpdateUI(caller);
    }

    private void UpdateUI(iGUIElement caller)
    {
        if (caller is iGUIFloatHorizontalSlider)
        {
            iGUIFloatHorizontalSlider slider = caller as iGUIFloatHorizontalSlider;
            // Fraction of the range, floored at 0. For example, min 0, max 10 and value 2.5 give
            // 0.25, which goes to setWidth.
            float value = Mathf.Max(0, (slider.value - slider.min) / (slider.max - slider.min));
            target.setWidth(value);
            // The floor is checked on the resulting rect, so a fill that comes out narrower than
            // minShortSize (30 by default) is set to exactly that width.
            if (target.rect.width < minShortSize)
            {
                target.setWidth(minShortSize);
            }
        }
        else if (caller is iGUIIntHorizontalSlider)
        {
            iGUIIntHorizontalSlider slider = caller as iGUIIntHorizontalSlider;
            // Casting to float keeps integer sliders from truncating: min 0, max 4 and value 1
            // give 0.25 rather than 0.
            float value = Mathf.Max(0, (float)(slider.value - slider.min) / (float)(slider.max - slider.min));
            target.setWidth(value);
            if (target.rect.width < minShortSize)
            {
                target.setWidth(minShortSize);
            }
        }
        else if (caller is iGUIFloatVerticalSlider)
        {
            iGUIFloatVerticalSlider slider = caller as iGUIFloatVerticalSlider;
            float value = Mathf.Max(0, (slider.value - slider.min) / (slider.max - slider.min));
            // Same steps as the horizontal case, applied to height.
            target.setHeight(value);
            if (target.rect.height < minShortSize)
            {
                target.setHeight(minShortSize);
            }
        }
        else if (caller is iGUIIntVerticalSlider)
        {
            iGUIIntVerticalSlider slider = caller as iGUIIntVerticalSlider;
            float value = Mathf.Max(0, (float)(slider.value - slider.min) / (float)(slider.max - slider.min));
            target.setHeight(value);
            if (target.rect.height < minShortSize)
            {
                target.setHeight(minShortSize);
            }
        }
    }
    
}
