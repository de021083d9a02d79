/*
 * Adds only the serialized flag, on by default, for subclasses to read when they redraw.
 */
using UnityEngine;

namespace ui5
{
	/// <summary>A toggle that can be set (in the scene) to take no input; RefreshView shows that too.</summary>
	public abstract class ToggleInteractable5 : Toggle5
	{
		[SerializeField]
		protected bool _interactable = true;
	}
}
