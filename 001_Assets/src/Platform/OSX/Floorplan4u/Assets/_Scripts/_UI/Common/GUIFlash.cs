/*
 * Plays a short flash on the attached panel: Show starts a coroutine that enables the panel, steps
 * its background alpha over successive frames, then disables it again.
 */
using System.Collections.Generic;

using UnityEngine;
using System.Collections;
using iGUI;

[RequireComponent(typeof(iGUIPanel))] 
public class GUIFlash : MonoBehaviour 
{
	[System.NonSerialized]
	private iGUIPanel flash;
	
	void Awake()
	{
		flash = GetComponent<iGUIPanel>();
	}
	
	public void Show()
	{
		if (!enabled)
			return;
		
		StartCoroutine(FlashCoroutine());
	}
	
	IEnumerator FlashCoroutine()
	{
		flash.enabled = true;
		flash.backgroundColor.a = 0.7f;
		yield return (null);
		flash.backgroundColor.a = 0.9f;
		yield return (null);
		flash.backgroundColor.a = 0.6f;
		yield return (null);
		flash.backgroundColor.a = 0.3f;
		
		flash.enabled = false;
	}
}
