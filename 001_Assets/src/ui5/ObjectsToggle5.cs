/*
 * Activates the objectsOn set while on and the objectsOff set while off; null arrays and null
 * entries are skipped, so gaps in the scene setup do not throw.
 */
using UnityEngine;

namespace ui5
{
	/// <summary>A toggle that shows its state by which of its objects are active: the "on" ones or the "off" ones (a
	/// document row's name text, or its rename field).</summary>
	public class ObjectsToggle5 : Toggle5
	{
		[SerializeField]
		GameObject[] objectsOn;
		[SerializeField]
		GameObject[] objectsOff;

		protected override void RefreshView()
		{
			if (objectsOn != null)
				foreach (var o in objectsOn)
					if (o != null)
						o.SetActive(_state);
			if (objectsOff != null)
				foreach (var o in objectsOff)
					if (o != null)
						o.SetActive(!_state);
		}
	}
}
