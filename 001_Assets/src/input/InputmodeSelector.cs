/*
 * Holds one inspector flag, debugMouse, and hands out the scene's single selector through
 * aux.Singleton on each Instance read.
 */
using UnityEngine;

/// <summary>
/// How the viewer reads pointer input: with debugMouse on, the mouse stands in for touches (a touch-device build
/// tried on a desktop), so the scene's mouse handling steps aside for the touch handling.
/// </summary>
public class InputmodeSelector : MonoBehaviour
{
	public bool debugMouse;

	public static InputmodeSelector Instance
	{
		get { return aux.Singleton<InputmodeSelector>.Instance; }
	}
}
