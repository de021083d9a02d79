/*
 * Highlights one separator image per slider step and shows the matching quality name. Start shows
 * the current overall quality, and each slider change resets the previously highlighted separator
 * before highlighting the new one.
 */
using UnityEngine;
using iGUI;

using aux;
using settings;
using static settings.Paramerters;

[RequireComponent(typeof(iGUIContainer))]
public class iActionHightLightValueOnChangingSlider : iGUIAction 
{
	public Texture2D normalSeparaotor;
	public Texture2D selectedSeparaotor;
	public iGUILabel valueLabel;

	public iGUIImage[] separators;
	private int hightLightedIndex = -1;
	
	private void Start()
	{
		// The quality enum value is used directly as the separator index.
		SetValue((int)Singleton< SettingsService >.Instance.CurrentSettings.OverallQuality);
	}

	public override void act(iGUIElement caller)
	{
		iGUIIntHorizontalSlider slider = caller as iGUIIntHorizontalSlider;

		if (slider != null) 
		{
			int index = slider.value;

			SetValue(index);
		}
	}

	private void SetValue(int index)
	{
		// Indexes outside the separators array are ignored entirely, leaving the highlight and
		// label unchanged.
		if ((index >= 0) && (index < separators.Length))
		{
			// -1 means nothing is highlighted yet, as on the first call.
			if (hightLightedIndex != -1)
			{
				separators[hightLightedIndex].image = normalSeparaotor;
			}

			if (valueLabel != null)
			{
				valueLabel.label.text = QualitySettings.names[index];
			}

			hightLightedIndex = index;
			separators[index].image = selectedSeparaotor;
		}
	}
}
