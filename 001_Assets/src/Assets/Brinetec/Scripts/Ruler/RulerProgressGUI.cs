/*
 * Shows the progress of a long ruler calculation. SetProgress writes the rounded-up percentage and
 * sets the thumb width. Visible switches the whole container on and off, and a click on the cancel
 * element is passed on through the onCancel event.
 */
using System;
using UnityEngine;
using CompleteBuildingInterop;
using iGUI;
using ui.common;
using vim;
using jw.common;

public class RulerProgressGUI : MonoBehaviour
{
	public event System.Action onCancel;

	[SerializeField]
	private iGUIElement container = null;
	[SerializeField]
	private Element cancel = null;
	[SerializeField]
	private Element thumb = null;
	[SerializeField]
	private Element percent = null;

	private float progress = 0f;

	public bool Visible
	{
		get
		{
			return container.enabled;
		}
		set
		{
			container.setEnabled(value);
		}
	}

	public void SetProgress(float value)
	{
		progress = value;
		// The percentage rounds up, so 0.423 shows as "43 %" and any progress above zero shows at
		// least 1 %.
		percent.Title = string.Format("{0} %", Mathf.CeilToInt(progress * 100f));
		if (progress > 0.01f)
		{
			thumb.enabled = true;
			float w = Mathf.Clamp( progress, 0f, 1f);
			if (Mathf.Approximately(w,0f))
			{
				w = 4f;
			}

			thumb.setWidth(w);
		}
		else
		{
			thumb.setEnabled(false);
		}
	}

	private void Awake()
	{
		cancel.clickCallback += HandleCancel;
	}

	private void HandleCancel()
	{
		if (onCancel != null)
		{
			onCancel();
		}
	}
}
