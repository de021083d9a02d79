using UnityEngine;

/// <summary>
/// The root of the viewer's camera rig: moving it moves the cameras (the MouseLookAdvanced heads turn under it).
/// </summary>
public class CameraCursorController : MonoBehaviour
{
}
