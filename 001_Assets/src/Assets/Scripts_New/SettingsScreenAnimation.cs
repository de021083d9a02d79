/*
 * Manages the settings tabs: Start chooses the first tab and spaces the visible tab buttons across
 * a 768-unit strip, AnimateTo slides the old and new screens sideways along with the selection
 * border, and ResetOn settles on only the current screen, enabled at x 0. The reset button resets,
 * after confirmation, the section of the current tab.
 */
using iGUI;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

[RequireComponent(typeof(iGUIContainer))]
public class SettingsScreenAnimation : MonoBehaviour 
{
	/// <summary>
	/// Values double as indices into settingScreens and switchButtons, so both lists must follow
	/// this order.
	/// </summary>
	public enum Settings
	{
		GENERAL,
		NAVIGATION,
		GRAPHICS,
		CAMERA,
		IGLOO,
	}
    const string ActiveSettingsTabKey = "ActiveSettingsTabKey";

	[SerializeField]
	private List<iGUIContainer> settingScreens = null;
	[SerializeField]
	private List<iGUIElementController> switchButtons = null;
	[SerializeField]
	private iGUIElement selectionBorder = null;
	[SerializeField]
    private ui.common.Area resetButton = null;

	private Settings _current = Settings.CAMERA;

	private Settings Current { 
		get { return _current; } 
		// Saves only on real changes; Start writes _current directly, so the starting choice is
		// not saved.
		set 
		{ 
			if (_current == value) 
				return; 
			_current = value; 
			PlayerPrefs.SetInt(ActiveSettingsTabKey, icurrent); 
		}
	}

	private int icurrent { get { return (int)Current; } }

	private iGUI.iGUIContainer container;

	private bool animationIsRunning;

    void Awake()
    {
		resetButton.clickCallback += HandleResetClick;
    }

    void HandleResetClick()
    {
        Action<bool> agree = delegate(bool ok)
        {
            if (ok)
                switch (Current)
                {
                    case Settings.CAMERA: SettingsService.Instance.ResetCamera(); break;
                    case Settings.GRAPHICS: SettingsService.Instance.ResetGraphics(); break;
                    case Settings.NAVIGATION: SettingsService.Instance.ResetInput(); break;
                    case Settings.IGLOO: SettingsIgloo.Instance.Reset(); break;
                    case Settings.GENERAL: Debug.LogError("TODO"); break;
                }
        };

        string name = "Current";
        switch (Current)
        {
		    case Settings.CAMERA: name = "Camera"; break;
		    case Settings.GRAPHICS: name = "Graphics"; break;
		    case Settings.NAVIGATION: name = "Navigation"; break;
            case Settings.GENERAL: name = "General"; break;
            case Settings.IGLOO: name = "Igloo"; break;
        }

        var l = Daltalia.Localization.LocalizationImpl.Instance;
        var msg = string.Format(aux.UserText.resetSettingsConfirmation, l.Localize(name));
        MessageBoxWindow.Instance.ShowConfirmation(msg, agree);
    }

	private void Start () 
	{
		container = GetComponent<iGUI.iGUIContainer>();

		bool IsIgloo = ViewerIglooControllerBridge.Instance.iglooModeIsActive;
		// Index 4 is IGLOO; its button shows only in igloo mode, which also forces that tab as the
		// start.
		switchButtons[4].container.enabled = IsIgloo;

		int gui = IsIgloo ? (int)Settings.IGLOO : PlayerPrefs.GetInt(ActiveSettingsTabKey, (int)Settings.GRAPHICS);
		// A saved index may be out of range or point at the hidden IGLOO tab; both fall back to
		// GRAPHICS.
		if (gui < 0 || gui >= switchButtons.Count || !switchButtons[gui].container.enabled)
			this._current = Settings.GRAPHICS;
        else
            this._current = (Settings)gui;

		int numberToPosition = 0;
		for (int iCnt = 0; iCnt < switchButtons.Count; iCnt++) 
		{
			if (switchButtons[iCnt].container.enabled)
				numberToPosition++;
		}

		// With four buttons enabled, each gets 768 / 4 = 192 wide; integer division drops any
		// remainder.
		int sectionWidth = 768 / numberToPosition;
		selectionBorder.setWidth(sectionWidth);
		int sectionsCount = numberToPosition - 1;

		if (numberToPosition > 1) 
		{
			for (int iCnt = 0; iCnt < switchButtons.Count; iCnt++) 
			{
				int copy = iCnt;
				iGUIElementController b = switchButtons[iCnt];
				if (b.container.enabled)
				{
					b.container.setWidth(sectionWidth);
					// X is a strip fraction, index / (visible count - 1): four visible at indices
					// 0..3 sit at 0, 1/3, 2/3 and 1.
					b.container.setX(iCnt / (float)(sectionsCount));
					b.clickCallback += delegate(iGUIElement e) 
					{
						this.AnimateTo((Settings)copy);
					};
				}
			}
		}

		ResetOn(Current);
	}
	
	private IEnumerator Animate(float time, float containerToX, float selectionBorderToX)
	{
		this.animationIsRunning = true;
		float timeLeft = time;
		float containerFromX = this.container.positionAndSize.x;
		float selectionBorderfromX = this.selectionBorder.positionAndSize.x;

		while (timeLeft > 0.0f)
		{
			// Progress runs from 0 toward 1 as timeLeft falls; the last frame may stop short of 1,
			// which ResetOn then corrects.
			float timeVal = 1.0f - timeLeft / time;
			this.container.setX(Mathf.Lerp(containerFromX, containerToX, timeVal));
			this.selectionBorder.setX(Mathf.Lerp(selectionBorderfromX, selectionBorderToX, timeVal));
			yield return null;
			timeLeft -= Time.deltaTime;
		}

		this.ResetOn(Current);

		this.animationIsRunning = false;
	}

	private void ResetOn(Settings gui)
	{
		this.container.setX(0.0f);
		for (int iCnt = 0; iCnt < settingScreens.Count; iCnt++) 
		{
			settingScreens[iCnt].setX(0.0f);
			settingScreens[iCnt].enabled = iCnt == (int)gui;
		}
		this.selectionBorder.setX(GetBorderX(gui));
	}

	private float GetBorderX(Settings gui)
	{
		return switchButtons[(int)gui].container.positionAndSize.x;
	}

	public void AnimateTo(Settings gui)
	{
		// Clicks during a running slide are dropped, not queued.
		if (this.animationIsRunning)
			return;
		
		if (gui == Current)
			return;
		
		int e_gui = (int)gui;
		// Moving right brings the new screen in from x = +Screen.width while the container slides
		// to -Screen.width, and the reverse when moving left.
		int directionKoof = e_gui > icurrent ? 1 : -1;
		this.settingScreens[e_gui].setX(directionKoof * Screen.width);
		this.settingScreens[e_gui].enabled = true;
		const float animationTime = 0.3f;

        // Set before the coroutine starts so Animate's closing ResetOn targets the new tab.
        Current = gui;
		this.StartCoroutine(this.Animate(animationTime, -directionKoof * Screen.width, this.GetBorderX(gui)));
	}
}
