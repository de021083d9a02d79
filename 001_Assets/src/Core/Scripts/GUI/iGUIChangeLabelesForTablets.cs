/*
 * On touch platforms, renames three settings labels at Awake from mouse and keyboard wording to
 * rotation and movement wording; each label is optional and skipped when unassigned.
 */
using UnityEngine;
using iGUI;

public class iGUIChangeLabelesForTablets : MonoBehaviour 
{
	public iGUILabel mouseInertia;
	public iGUILabel mouseSensitivity;
	public iGUILabel keyboardSensitivity;
	
	// Use this for initialization
	void Awake () 
	{
		if (TouchInput.TouchablePlatform)
		{
			if (mouseInertia != null)
			{
				mouseInertia.label.text = "Rotation inertia";
			}
			
			if (mouseSensitivity != null)
			{
				mouseSensitivity.label.text = "Rotation sensitivity";
			}
			
			if (keyboardSensitivity != null)
			{
				keyboardSensitivity.label.text = "Movement sensitivity";
			}
		}
	}
}
