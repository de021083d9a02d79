/*
 * Colours one graphic by the toggle's state, using the graphic on the same object when none is
 * assigned.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	/// <summary>A toggle that shows its state by the colour of a graphic (a text, an icon, a background).</summary>
	public class ColorToggle5 : Toggle5
	{
		[SerializeField]
		Graphic graphic;
		[SerializeField]
		Color colorOff = Color.white;
		[SerializeField]
		Color colorOn = Color.white;

		protected override void Awake()
		{
			base.Awake();
			if (graphic == null)
				graphic = GetComponent<Graphic>();
		}

		protected override void RefreshView()
		{
			// Both colours default to white, so nothing changes visibly until they are set.
			if (graphic != null)
				graphic.color = _state ? colorOn : colorOff;
		}
	}
}
