/*
 * Update polls every frame: nothing happens before Init, and a null canUse lets every press
 * through. Down is checked first, so if both keys go down in one frame only down is reported.
 */
using System;
using UnityEngine;

/// <summary>
/// The up and down arrow keys of a list (issues, documents): while the list allows it, each press tells whether
/// it was down (true) or up (false).
/// </summary>
public class ArrowsHotkey : MonoBehaviour
{
	private Action<bool> onArrow;
	private Func<bool> canUse;

	public void Init(Action<bool> onArrow, Func<bool> canUse)
	{
		this.onArrow = onArrow;
		this.canUse = canUse;
	}

	void Update()
	{
		if (onArrow == null || (canUse != null && !canUse()))
			return;
		if (Input.GetKeyDown(KeyCode.DownArrow))
			onArrow(true);
		else if (Input.GetKeyDown(KeyCode.UpArrow))
			onArrow(false);
	}
}
