/*
 * Applies a requested quality level at once, then counts down fifteen seconds and restores the
 * previous level unless OK or Cancel is pressed first. The previous level is held in last; OK
 * keeps the new level, while Cancel and the timeout both restore last, and all three raise
 * finished. Quitting during the countdown also restores last.
 */
using iGUI;
using UnityEngine;
using System.Collections;
using ui.common;
using System;
using settings;

public class SettingsConfirmationGUI : MonoBehaviour 
{
    [SerializeField]
    public iGUIElement container;
    [SerializeField]
    private iGUILabel text = null;
    [SerializeField]
    private Element cancel = null;
    [SerializeField]
    private Element ok = null;

	private Coroutine coroutine = null;
	
	QualityLevel last;

	public event Action finished;

	private void StopCoroutine()
	{
		if (coroutine == null)
			return;

        base.StopCoroutine(coroutine);
		coroutine = null;
	}

	private void Awake() 
	{
		ApplicationQuitter.Instance.OnQuit += this.OnAppQuit;
		this.cancel.clickCallback += delegate() 
		{
			this.StopCoroutine();
			this.SetQuality(this.last);
			if (this.finished != null)
				this.finished.Invoke();
		};

		this.ok.clickCallback += delegate()
		{
			this.StopCoroutine();
			if (this.finished != null)
				this.finished.Invoke();
		};
	}

	public void HandleConfirmQualityChange(QualityLevel q)
	{
		// Must be read before SetQuality overwrites it.
		last = SettingsService.Instance.CurrentSettings.OverallQuality;
		SetQuality(q);
		this.StopCoroutine();
		this.coroutine = StartCoroutine(RevertByTimeout(last));
	}

	private IEnumerator RevertByTimeout(QualityLevel q)
	{
		const int time = 15;
		int i = 0;
		while (i < time)
		{
			// Shows seconds remaining: 15 on the first pass, down to 1 on the last.
			text.label.text = string.Format(aux.UserText.ApplyQualitySettings, time - i);
			yield return new WaitForSeconds(1.0f);
			i++;
		}
		SetQuality(q);
		coroutine = null;
		if (this.finished != null)
			this.finished.Invoke();
	}

	private void OnAppQuit()
	{
		if (coroutine != null)
		{
			this.StopCoroutine();
			SetQuality(last);
		}
	}

	private void SetQuality(QualityLevel q)
	{
		SettingsService.Instance.CurrentSettings.OverallQuality = q;
	}
}
