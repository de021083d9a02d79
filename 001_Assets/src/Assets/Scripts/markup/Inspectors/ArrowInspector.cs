/*
 * Binds an arrow panel of combo boxes, sliders and a swap button to an IArrowInspectorModel in
 * both directions. Control events write properties on the model. The model's OnModelWasChanged
 * event, subscribed through ModelInternal, calls Refresh to copy the model back into the controls.
 * Refresh runs only while the holder area is visible, and the base class calls it again when the
 * area is enabled. While one dropdown or slider is open, its BlockElementsExept method makes
 * nearby elements passive, enables the blocker over the other section and locks delete; closing it
 * undoes all of this.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using iGUIEditor;
using ui.text;
using ui.common;

namespace ui.markup
{
	[RequireComponent(typeof(Area))]
	public class ArrowInspector : global::markup.BaseInspector
	{
		#region Private Variables

		/// <summary>
		/// Current model. It is changed only through ModelInternal, which keeps the Refresh
		/// subscription matched to it.
		/// </summary>
		global::markup.IArrowInspectorModel _model;

		[SerializeField]
		ComboBox lineColorComboBox;

		[SerializeField]
		FloatInputWithSlider lineWeightInput;

		[SerializeField]
		ComboBox lineTypeComboBox;

		[SerializeField]
		ComboBox startArrowheadTypeComboBox;

		[SerializeField]
		ComboBox endArrowheadTypeComboBox;

		[SerializeField]
		FloatInputWithSlider arrowheadSizeInput;

		[SerializeField]
		Element swapArroheadTypes;

		[SerializeField]
		Element panelTitle;

		[SerializeField]
		Element lineTopBorder;

		[SerializeField]
		Element lineColorLabel;

		[SerializeField]
		Element lineWeightLabel;

		[SerializeField]
		Element lineTypeLabel;

		[SerializeField]
		Element arrowheadTopBorder;

		[SerializeField]
		Element arrowheadSizeLabel;

		[SerializeField]
		Element startArrowheadTypeLabel;

		[SerializeField]
		Element endArrowheadTypeLabel;

		[SerializeField]
		Element lineSectionBlocker;

		[SerializeField]
		Element arrowheadSectionBlocker;

		#endregion


 		#region Public Properties

		/// <summary>
		/// The as cast means a null model, or one that is not an IArrowInspectorModel, leaves the
		/// inspector with no model after the old one is detached.
		/// </summary>
		public override global::markup.IInspectorModel Model {
			get 
			{
				return _model;
			}
			set
			{
				ModelInternal = value as global::markup.IArrowInspectorModel;
			}
		}


		global::markup.IArrowInspectorModel ModelInternal {
			get {
				return 	_model;
			}
			set
			{
				// Assigning the same instance again returns here, so Refresh is never subscribed
				// twice to one model.
				if(_model == value)
					return;

				// The old model is detached first, so its later changes no longer redraw this
				// panel.
				if(_model != null)
				{
					_model.OnModelWasChanged-=this.Refresh;	
				}
				_model = value;
				if(_model != null)
				{
					_model.OnModelWasChanged+=this.Refresh;
				}
			}
		}

		#endregion Public Variables


		#region MonoBehaviour Methods

		/// <summary>
		/// Returns the Items element of each combo box rather than the box itself, in a fixed
		/// order: line color, line type, start arrowhead, end arrowhead. The slider inputs are not
		/// included.
		/// </summary>
		public override List<iGUIElement> GetComboboxes ()
		{
			var comboboxes = new List<ComboBox>();
			comboboxes.Add(lineColorComboBox);
			comboboxes.Add(lineTypeComboBox);
			comboboxes.Add(startArrowheadTypeComboBox);
			comboboxes.Add(endArrowheadTypeComboBox);
			var comboboxItems = comboboxes.ConvertAll<iGUIElement>(c => c.Items.GetComponent<iGUIElement>());
			return comboboxItems;
		}


		protected override void Awake()
		{
			base.Awake();

			// Empty handlers: a click on a section blocker runs nothing in this class.
			arrowheadSectionBlocker.clickCallback+= delegate {};
			lineSectionBlocker.clickCallback+= delegate {};

			// The bool from each expand or unfold event is passed straight through as isBlocked,
			// so the same method both locks and releases the rest of the panel.
			lineColorComboBox.OnExpandedChanged+= BlockElementsExeptLineColor;
			lineWeightInput.OnIsUnfoldedWasChandged+= BlockElementsExeptLineWeight;
			lineTypeComboBox.OnExpandedChanged+= BlockElementsExeptLineType;
			startArrowheadTypeComboBox.OnExpandedChanged+= BlockElementsExeptStartArrowheadType;
			endArrowheadTypeComboBox.OnExpandedChanged+= BlockElementsExeptEndArrowheadType;
			arrowheadSizeInput.OnIsUnfoldedWasChandged+= BlockElementsExeptArrowheadSize;

 			// Item ids are cast directly to the model's enums, so combo box item ids must equal
 			// the enum values. A null item or a missing model is ignored.
 			lineColorComboBox.Items.OnSelectedItemChanged+=
				delegate(RadioGroupItem item) {
					if(ModelInternal == null || item == null)
						return;
					ModelInternal.LineColor = (global::markup.ColorTypeEnum)item.Id;
				};

 			// Absolute values are truncated to int before reaching the model, so 3.9 from the
 			// slider becomes 3. The modifier events pass the raw float to ChangeLineWeight or
 			// ChangeArrowheadSize instead.
 			lineWeightInput.OnValueWasChandged+=
 				delegate(float value) {
					if(ModelInternal == null)
						return;
					ModelInternal.LineWeight = (int)value;
				};

			lineWeightInput.OnValueModifierWasChandged+=
				delegate(float modifier) {
					if(ModelInternal == null)
						return;
					ModelInternal.ChangeLineWeight(modifier);
				};

 			lineTypeComboBox.Items.OnSelectedItemChanged+=
				delegate(RadioGroupItem item) {
					if(ModelInternal == null || item == null)
						return;
					ModelInternal.LineType = (global::markup.LineTypeEnum)item.Id;
				};

 			startArrowheadTypeComboBox.Items.OnSelectedItemChanged+=
				delegate(RadioGroupItem item) {
					if(ModelInternal == null || item == null)
						return;
					ModelInternal.StartArrowheadType = (global::markup.ArrowheadTypeEnum)item.Id;
				};

 			endArrowheadTypeComboBox.Items.OnSelectedItemChanged+=
				delegate(RadioGroupItem item) {
					if(ModelInternal == null || item == null)
						return;
					ModelInternal.EndArrowheadType = (global::markup.ArrowheadTypeEnum)item.Id;
				};

			arrowheadSizeInput.OnValueWasChandged+=
 				delegate(float value) {
					if(ModelInternal == null)
						return;
					ModelInternal.ArrowheadSize = (int)value;
				};

			arrowheadSizeInput.OnValueModifierWasChandged+=
 				delegate(float modifier) {
					if(ModelInternal == null)
						return;
					ModelInternal.ChangeArrowheadSize(modifier);
				};

			// Swaps the start and end arrowhead types by way of a temporary copy of the start
			// value.
			swapArroheadTypes.clickCallback+=
 				delegate {
					if(ModelInternal == null)
						return;
					var aht = ModelInternal.StartArrowheadType;
					ModelInternal.StartArrowheadType = ModelInternal.EndArrowheadType;
					ModelInternal.EndArrowheadType = aht;
				};

			// Only the arrowhead size is shown through PercentFormatter.
			arrowheadSizeInput.FormatProvider = new ui.text.PercentFormatter();
			
		}

		/// <summary>
		/// First fill of the controls; it does nothing if the holder is hidden at this point.
		/// </summary>
		protected virtual void Start()
		{
			Refresh();
		}

		#endregion


		#region Private Methods

		protected override void Refresh ()
		{
			// Hidden panels skip the update. The enableCallback registered in the base Awake
			// refreshes them once the area is enabled.
			if(!holder.IsVisible())
				return;

			// With no model, each control falls back to a fixed default: white, zero or None.
			lineColorComboBox.Items.SelectedItemId = (ModelInternal != null)? (int)ModelInternal.LineColor : (int)global::markup.ColorTypeEnum.White;
			lineWeightInput.ValueSilent = (ModelInternal != null)? ModelInternal.LineWeight : 0;
			lineTypeComboBox.Items.SelectedItemId = (ModelInternal != null)? (int)ModelInternal.LineType : (int)global::markup.LineTypeEnum.None;
			startArrowheadTypeComboBox.Items.SelectedItemId = (ModelInternal != null)? (int)ModelInternal.StartArrowheadType : (int)global::markup.ArrowheadTypeEnum.None;
 			endArrowheadTypeComboBox.Items.SelectedItemId = (ModelInternal != null)? (int)ModelInternal.EndArrowheadType : (int)global::markup.ArrowheadTypeEnum.None;
			// The size is rounded up for display, so a model value of 2.1 shows as 3.
			arrowheadSizeInput.ValueSilent = (ModelInternal != null)? Mathf.CeilToInt(ModelInternal.ArrowheadSize) : 0;

		}

		/// <summary>
		/// Line color open: makes the title and the listed line-section elements passive, enables
		/// the arrowhead section blocker and makes delete passive.
		/// </summary>
		private void BlockElementsExeptLineColor(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			lineTopBorder.Passive = isBlocked;
			lineWeightLabel.Passive = isBlocked;
			lineTypeLabel.passive = isBlocked;
			arrowheadSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptLineWeight(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			lineTopBorder.Passive = isBlocked;
			lineColorLabel.Passive = isBlocked;
			lineWeightLabel.Passive = isBlocked;
			lineColorComboBox.Passive = isBlocked;
			lineTypeComboBox.Passive = isBlocked;
			arrowheadSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptLineType(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			lineTopBorder.Passive = isBlocked;
			lineColorLabel.Passive = isBlocked;
			lineWeightLabel.Passive = isBlocked;
			arrowheadSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// The arrowhead methods mirror the line ones. They lock arrowhead-section elements and the
		/// swap button, and enable the line section blocker instead.
		/// </summary>
		private void BlockElementsExeptStartArrowheadType(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			arrowheadTopBorder.Passive = isBlocked;
			endArrowheadTypeLabel.Passive = isBlocked;
			arrowheadSizeLabel.Passive = isBlocked;
			arrowheadSizeInput.Passive = isBlocked;
			swapArroheadTypes.Passive = isBlocked;
			lineSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptEndArrowheadType(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			arrowheadTopBorder.Passive = isBlocked;
			startArrowheadTypeLabel.Passive = isBlocked;
			arrowheadSizeLabel.Passive = isBlocked;
			arrowheadSizeInput.Passive = isBlocked;
			swapArroheadTypes.Passive = isBlocked;
			lineSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptArrowheadSize(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			arrowheadTopBorder.Passive = isBlocked;
			startArrowheadTypeLabel.Passive = isBlocked;
			endArrowheadTypeLabel.Passive = isBlocked;
			startArrowheadTypeComboBox.Passive = isBlocked;
			endArrowheadTypeComboBox.Passive = isBlocked;
			swapArroheadTypes.Passive = isBlocked;
			lineSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		#endregion
	}
}
