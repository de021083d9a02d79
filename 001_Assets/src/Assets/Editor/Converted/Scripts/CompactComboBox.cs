/*
 * Raises one set of elements to layer 9 and drops another to layer 0 while the combo box is
 * expanded, and puts each back on the layer it had at Awake when collapsed. Awake records those
 * original layers and redraws the expand button on every selection change. Refresh reapplies the
 * layers and then calls RefreshExpandButton.
 */
using System;
using iGUI;
using UnityEngine;
using common = ui.common;

namespace ui.common
{
	public class CompactComboBox : ComboBox
	{
		[SerializeField]
		private iGUIElement[] decreseLayerElements;
		
		[NonSerialized]
		private int[] decreseLayerElementsLayers;
		
		[SerializeField]
		private iGUIElement[] increaseLayerElements;
		
		[NonSerialized]
		private int[] increaseLayerElementsLayers;
		
		public CompactComboBox() : base()
		{
		}
		
		
		protected override void Awake()
		{
			base.Awake();
			Items.OnSelectedItemChanged += new System.Action<RadioGroupItem>((item) => 
			                                                 {
				RefreshExpandButton();
			});
			// Both serialized arrays must be assigned. A null array or entry throws here, and the
			// recorded layers must exist before any Refresh restores from them.
			this.decreseLayerElementsLayers = new int[this.decreseLayerElements.Length];
			for (var i = 0; i < this.decreseLayerElements.Length; i += 1)
			{
				this.decreseLayerElementsLayers[i] = this.decreseLayerElements[i].layer;
			}
			this.increaseLayerElementsLayers = new int[this.increaseLayerElements.Length];
			for (var i = 0; i < this.increaseLayerElements.Length; i += 1)
			{
				this.increaseLayerElementsLayers[i] = this.increaseLayerElements[i].layer;
			}
		}
		
		
		protected override void Start()
		{
			base.Start();
			Refresh();
		}
		
		
		/// <summary>
		/// Empty hook that runs after every Refresh and every selection change. Subclasses override
		/// it to show the selection on the expand button.
		/// </summary>
		protected virtual void RefreshExpandButton()
		{
		}
		
		
		protected override void Refresh()
		{
			base.Refresh();
			// Example: an element recorded at layer 4 goes to 0 while expanded and back to 4 when
			// collapsed.
			for (var i = 0; i < this.decreseLayerElements.Length; i += 1)
			{
				var toLayer = Expanded ? 0 : this.decreseLayerElementsLayers[i];
				this.decreseLayerElements[i].setLayer(toLayer);
			}
			for (var i = 0; i < this.increaseLayerElements.Length; i += 1)
			{
				var toLayer = Expanded ? 9 : this.increaseLayerElementsLayers[i];
				this.increaseLayerElements[i].setLayer(toLayer);
			}
			RefreshExpandButton();
		}
	}
}
