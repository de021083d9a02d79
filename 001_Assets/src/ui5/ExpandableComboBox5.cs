/*
 * Exposes the serialized radio group that holds a combo box's selectable items.
 */
using UnityEngine;

namespace ui5
{
	/// <summary>A Unity UI combo box: a radio group of items (Items) that a toggle shows and hides.</summary>
	public class ExpandableComboBox5 : MonoBehaviour
	{
		[SerializeField]
		private RadioGroup5 items;

		public RadioGroup5 Items { get { return items; } }
	}
}
