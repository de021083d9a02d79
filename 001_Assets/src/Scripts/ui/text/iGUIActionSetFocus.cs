/*
 * When the target control reports Enter, focus moves to the control this component sits on;
 * without a target nothing is wired.
 */
using UnityEngine;

namespace ui.text
{
	[RequireComponent(typeof(TextControl))]
	public class iGUIActionSetFocus : MonoBehaviour
	{
		public TextControl target;
		private TextControl holder;

		private void Awake()
		{
			holder = GetComponent<TextControl>();
			if (target != null)
			{
				target.enterKeyCallback += (TextControl element) => { holder.focus(); };
			}
		}
	}
}
