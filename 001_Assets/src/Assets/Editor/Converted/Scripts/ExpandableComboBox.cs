/*
 * Keeps a toggle expand button in step with the combo box: its state is 1 while expanded and 0
 * while collapsed. Unless updateExpandButton is cleared, its title also follows the selected
 * item's title.
 */
using System;
using iGUI;
using UnityEngine;
using common = ui.common;

namespace ui.common
{
	public class ExpandableComboBox : ComboBox
	{
		[SerializeField]
		private bool updateExpandButton = true;
		
		public ExpandableComboBox() : base()
		{
		}
		
		
		public ToggleButton ToggleButon
		{
			get
			{
				return this.expandButton as ToggleButton;
			}
		}
		
		
		protected override void Start()
		{
			base.Start();
			OnExpandedChanged += new Action<bool>((expanded) => 
			                                {
				ToggleButon.CurrentState = expanded ? 1 : 0;
			});
			// Sets the starting state, since the handler above fires only on later changes. The
			// expand button must be a ToggleButton, or this throws.
			ToggleButon.CurrentState = Expanded ? 1 : 0;
			if (updateExpandButton)
			{
				Items.OnSelectedItemChanged += UpdateExpandButton;
				UpdateExpandButton(Items.SelectedItem);
			}
		}
		
		
		private void UpdateExpandButton(RadioGroupItem item)
		{
			ToggleButon.Title = item != null ? item.Title : String.Empty;
		}
	}
}
