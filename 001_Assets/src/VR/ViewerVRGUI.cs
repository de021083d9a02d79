/*
 * Exposes the position of the object it sits on as the VR GUI cursor's world position.
 */
using UnityEngine;

/// <summary>The viewer's GUI shown in VR: its cursor is this object, placed in the world where the user points.</summary>
public class ViewerVRGUI : MonoBehaviour
{
	/// <summary>The cursor's position in the world (VRManager casts its pointing ray through it).</summary>
	public Vector3 GetCursorPosition()
	{
		return transform.position;
	}
}
