/*
 * Resizes this element into a bar proportional to a slider's position: width for horizontal
 * sliders, height for vertical ones, with horizontal bars kept at least 30 units wide.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIElement))]
public class iGUIActionSliderValueChanged : iGUIAction
{
	private iGUIElement target;
	
	private void Awake()
	{
		target = GetComponent<iGUIElement>();
		
		// The first update passes this element itself, so it only resizes here when the component
		// sits on a slider; otherwise no branch matches.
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
			// Fraction of the range, e.g. min 0, max 10, value 4 gives 0.4; results below 0 are
			// clamped to 0.
			float coeff = Mathf.Max(0.0f, (slider.value - slider.min) / (slider.max - slider.min));
			target.setWidth(coeff);
			// Reads the resulting rect width and enforces a 30-unit minimum.
			if (target.rect.width < 30.0f)
            {
                target.setWidth(30.0f);
            }
			
		}
		else if (caller is iGUIIntHorizontalSlider)
		{
			iGUIIntHorizontalSlider slider = caller as iGUIIntHorizontalSlider;
			// Casting to float keeps integer division from truncating the fraction to 0.
			float coeff = Mathf.Max(0.0f, (float)(slider.value - slider.min) / (float)(slider.max - slider.min));
			target.setWidth(coeff);
			if (target.rect.width < 30.0f)
            {
                target.setWidth(30.0f);
            }
		}
		else if (caller is iGUIFloatVerticalSlider)
		{
			iGUIFloatVerticalSlider slider = caller as iGUIFloatVerticalSlider;
			float coeff = Mathf.Max(0.0f, (slider.value - slider.min) / (slider.max - slider.min));
			target.setHeight(coeff);
		}
		else if (caller is iGUIIntVerticalSlider)
		{
			iGUIIntVerticalSlider slider = caller as iGUIIntVerticalSlider;
			float coeff = Mathf.Max(0.0f, (float)(slider.value - slider.min) / (float)(slider.max - slider.min));
			target.setHeight(coeff);
		}
	}
}
