using UnityEngine;

/// <summary>
/// How the viewer takes its input: debugMouse set (in the scene) makes the mouse stand for a finger, so the touch
/// navigation and the touch behaviour of the screens run on a desktop.
/// </summary>
public partial class InputmodeSelector : MonoBehaviour
{
	public bool debugMouse;

	/// <summary>The scene's one InputmodeSelector (aux.Singleton).</summary>
	public static InputmodeSelector Instance
	{
		get { return aux.Singleton<InputmodeSelector>.Instance; }
	}
}
