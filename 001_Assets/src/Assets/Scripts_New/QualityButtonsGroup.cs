/*
 * Mirrors the overall quality setting on six toggle buttons and, on a click, raises
 * confirmQualityChange with that button's level instead of changing the setting itself; list index
 * is cast straight to QualityLevel, so button order must follow the enum.
 */
using UnityEngine;
using System.Collections.Generic;
using settings;
using System;
using iGUI;

public class QualityButtonsGroup : MonoBehaviour
{
    [SerializeField]
	private List<iGUIToggleButtonController> qualityRadioButtons = new List<iGUIToggleButtonController>();

	public event Action<QualityLevel> confirmQualityChange;

	private void Start() 
	{
		if(qualityRadioButtons.Count != 6)
			Debug.LogError("wrong number of quality buttons");
		
		for(int iCnt = 0; iCnt < qualityRadioButtons.Count; iCnt++) 
		{
			// Fresh copy per pass so each handler keeps its own index.
			int copy = iCnt;
			qualityRadioButtons[iCnt].clickCallback += delegate(iGUI.iGUIElement arg) 
			{
				SetQualityConfirmation((QualityLevel)copy);
			};
		}

		SettingsService.Instance.CurrentSettings.OverallQualityChanged += OnQualityChanged;
		OnQualityChanged(SettingsService.Instance.CurrentSettings.OverallQuality);
	}

    private void OnQualityChanged(QualityLevel q)
    {
        int q_i = (int)q;
        for (int iCnt = 0; iCnt < qualityRadioButtons.Count; iCnt++)
        {
            qualityRadioButtons[iCnt].SetState(iCnt == q_i);
        }
    }
        
	private void SetQualityConfirmation(QualityLevel q)
	{
		if (confirmQualityChange != null)
			confirmQualityChange(q);
	}
}
