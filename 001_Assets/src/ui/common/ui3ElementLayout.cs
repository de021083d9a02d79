/*
 * Marker component whose ignore flag excludes its element from content-size fitting.
 */
using UnityEngine;
using iGUI;

namespace ui.common
{
	public sealed class ui3ElementLayout : AreaController {

		[SerializeField] public bool ignore;
	}
}
