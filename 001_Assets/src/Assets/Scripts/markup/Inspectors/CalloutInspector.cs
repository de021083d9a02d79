/*
 * Binds a callout panel with text, background, line and arrowhead sections to an
 * ICalloutInspectorModel in both directions. Control events write to the model. The model's
 * OnModelWasChanged event calls Refresh, which copies text and background values, then line and
 * arrowhead values, back into the controls while the holder is visible. Text color, text
 * alignment, background color and opacity react to OnItemClicked, while the line and arrowhead
 * combo boxes react to OnSelectedItemChanged. While a dropdown or slider is open, its
 * BlockElementsExept method locks the other elements of its section, enables the blockers of the
 * other three sections and makes delete passive.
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
	public class CalloutInspector : global::markup.BaseInspector
	{
		#region Serialized Variables

		/// <summary>
		/// Current model. It is assigned only through ModelInternal, which keeps the Refresh
		/// subscription in step with it.
		/// </summary>
		global::markup.ICalloutInspectorModel _model;

		[SerializeField]
		ComboBox textColorComboBox;

		[SerializeField]
		FloatInputWithSlider textSizeInput;

		[SerializeField]
		ui.common.RadioGroup textAlignmentGroup;

		[SerializeField]
		ComboBox backgroundColorComboBox;

		[SerializeField]
		ComboBox backgroundOpacityComboBox;

		[SerializeField]
		ComboBox lineColorComboBox;

		[SerializeField]
		FloatInputWithSlider lineWeightInput;

		[SerializeField]
		ComboBox lineTypeComboBox;

		[SerializeField]
		ComboBox endArrowheadTypeComboBox;

		[SerializeField]
		FloatInputWithSlider arrowheadSizeInput;

		[SerializeField]
		Element textTopBorder;

		[SerializeField]
		Element textColorLabel;

		[SerializeField]
		Element textSizeLabel;

		[SerializeField]
		Element textAlignmentLabel;

		[SerializeField]
		Element backgroundTopBorder;

		[SerializeField]
		Element backgroundColorLabel;

		[SerializeField]
		Element backgroundOpacityLabel;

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
		Element endArrowheadTypeLabel;

		[SerializeField]
		Element section1Blocker;

		[SerializeField]
		Element section2Blocker;

		[SerializeField]
		Element section3Blocker;

		[SerializeField]
		Element section4Blocker;

		#endregion


 		#region Public Properties

		public override global::markup.IInspectorModel Model {
			get 
			{
				return _model;
			}
			set
			{
				// A null model, or one that is not an ICalloutInspectorModel, leaves the panel
				// with no model after the old one is detached.
				ModelInternal = value as global::markup.ICalloutInspectorModel;
			}
		}


		global::markup.ICalloutInspectorModel ModelInternal {
			get {
				return 	_model;
			}
			set
			{
				// Assigning the same instance returns early, so Refresh is never subscribed twice.
				// The old model is unsubscribed before the swap.
				if(_model == value)
					return;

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
		/// Collects the Items element of six combo boxes in a fixed order. The alignment radio
		/// group and the slider inputs are not included.
		/// </summary>
		public override List<iGUIElement> GetComboboxes ()
		{
			var comboboxes = new List<ComboBox>();
			comboboxes.Add(textColorComboBox);
			comboboxes.Add(backgroundColorComboBox);
			comboboxes.Add(backgroundOpacityComboBox);
			comboboxes.Add(lineColorComboBox);
			comboboxes.Add(lineTypeComboBox);
			comboboxes.Add(endArrowheadTypeComboBox);
			var comboboxItems = comboboxes.ConvertAll<iGUIElement>(c => c.Items.GetComponent<iGUIElement>());
			return comboboxItems;
		}

		protected override void Awake()
		{
			base.Awake();

			// Each BlockElementsExept method enables every blocker except one: section1 is left
			// off for background, section2 for line, section3 for arrowhead and section4 for text.
			// The blockers' click handlers are empty.
			section1Blocker.clickCallback+= delegate {};
			section2Blocker.clickCallback+= delegate {};
			section3Blocker.clickCallback+= delegate {};
			section4Blocker.clickCallback+= delegate {};


			// The open or closed flag is passed straight through as isBlocked, so one method both
			// locks and releases.
			textColorComboBox.OnExpandedChanged+= BlockElementsExeptTextColor;
			textSizeInput.OnIsUnfoldedWasChandged+= BlockElementsExeptTextSizeInput;
			backgroundColorComboBox.OnExpandedChanged+= BlockElementsExeptBackgroundColor;
			backgroundOpacityComboBox.OnExpandedChanged+= BlockElementsExeptBackgroundOpacity;
			lineColorComboBox.OnExpandedChanged+= BlockElementsExeptLineColor;
			lineWeightInput.OnIsUnfoldedWasChandged+= BlockElementsExeptLineWeight;
			lineTypeComboBox.OnExpandedChanged+= BlockElementsExeptLineType;
			endArrowheadTypeComboBox.OnExpandedChanged+= BlockElementsExeptEndArrowheadType;
			arrowheadSizeInput.OnIsUnfoldedWasChandged+= BlockElementsExeptArrowheadSize;

 			// The item id is cast directly to ColorTypeEnum, so ids must equal the enum values. A
 			// null item or a missing model is ignored.
 			textColorComboBox.Items.OnItemClicked+=
				delegate(ui.common.RadioGroupItem item) {
					if(ModelInternal == null || item == null)
						return;
					ModelInternal.TextColor = (global::markup.ColorTypeEnum)item.Id;
				};

 			// Slider values are truncated to int, so 11.8 becomes a text size of 11. The modifier
 			// event passes the raw float to ChangeTextSize.
 			textSizeInput.OnValueWasChandged+=
				delegate(float value) {
					if(ModelInternal == null)
						return;
					ModelInternal.TextSize = (int)value;
				};

			textSizeInput.OnValueModifierWasChandged+=
				delegate(float modifier) {
					if(ModelInternal == null)
						return;
					ModelInternal.ChangeTextSize(modifier);
				};

 			// Alignment ids map directly onto TextAlignmentEnum.
 			textAlignmentGroup.OnItemClicked+=
				delegate(ui.common.RadioGroupItem item) {
					if(ModelInternal == null || item == null)
						return;
					ModelInternal.TextAlignment = (global::markup.TextAlignmentEnum)item.Id;
				};

 			backgroundColorComboBox.Items.OnItemClicked+=
				delegate(ui.common.RadioGroupItem item) {
					if(ModelInternal == null || item == null)
						return;
					ModelInternal.BackgroundColor = (global::markup.ColorTypeEnum)item.Id;
				};

 			// Opacity ids are cast to OpacityTypeEnum in the same way.
 			backgroundOpacityComboBox.Items.OnItemClicked+=
				delegate(ui.common.RadioGroupItem item) {
					if(ModelInternal == null || item == null)
						return;
					ModelInternal.BackgroundOpacity = (global::markup.OpacityTypeEnum)item.Id;
				};

 			// The line and arrowhead controls from here on follow the same pattern as
 			// ArrowInspector, with only an end arrowhead.
 			lineColorComboBox.Items.OnSelectedItemChanged+=
				delegate(ui.common.RadioGroupItem item) {
					if(ModelInternal == null || item == null)
						return;
					ModelInternal.LineColor = (global::markup.ColorTypeEnum)item.Id;
				};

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
				delegate(ui.common.RadioGroupItem item) {
					if(ModelInternal == null || item == null)
						return;
					ModelInternal.LineType = (global::markup.LineTypeEnum)item.Id;
				};

 			endArrowheadTypeComboBox.Items.OnSelectedItemChanged+=
				delegate(ui.common.RadioGroupItem item) {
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


			// Only the arrowhead size is formatted as a percentage.
			arrowheadSizeInput.FormatProvider = new ui.text.PercentFormatter();
			
		}

		/// <summary>
		/// First fill of the controls; it is skipped if the holder is not yet visible.
		/// </summary>
		protected virtual void Start()
		{
			Refresh();
		}

		#endregion


		#region Private Methods

		protected override void Refresh ()
		{
			// Hidden panels are not updated here. The base enableCallback calls Refresh once the
			// area is enabled.
			if(!holder.IsVisible())
				return;

			RefreshText();
			RefreshArrowHead();

		}


		private void RefreshText()
		{

			// Without a model, each control shows a fixed default: white colors, zero size, left
			// alignment and no opacity.
			textColorComboBox.Items.SelectedItemId = (ModelInternal != null)? (int)ModelInternal.TextColor : (int)global::markup.ColorTypeEnum.White;
			textSizeInput.ValueSilent = (ModelInternal != null)? ModelInternal.TextSize : 0;
			textAlignmentGroup.SelectedItemId = (ModelInternal != null)? (int)ModelInternal.TextAlignment : (int)global::markup.TextAlignmentEnum.Left;
			backgroundColorComboBox.Items.SelectedItemId = (ModelInternal != null)? (int)ModelInternal.BackgroundColor : (int)global::markup.ColorTypeEnum.White;
			backgroundOpacityComboBox.Items.SelectedItemId = (ModelInternal != null)? (int)ModelInternal.BackgroundOpacity : (int)global::markup.OpacityTypeEnum.None;
			
		}

		private void RefreshArrowHead()
		{
			lineColorComboBox.Items.SelectedItemId = (ModelInternal != null)? (int)ModelInternal.LineColor : (int)global::markup.ColorTypeEnum.White;
			lineWeightInput.ValueSilent = (ModelInternal != null)? ModelInternal.LineWeight : 0;
			lineTypeComboBox.Items.SelectedItemId = (ModelInternal != null)? (int)ModelInternal.LineType : (int)global::markup.LineTypeEnum.None;
			endArrowheadTypeComboBox.Items.SelectedItemId = (ModelInternal != null)? (int)ModelInternal.EndArrowheadType : (int)global::markup.ArrowheadTypeEnum.None;
			// The arrowhead size is rounded up for display, so 2.1 in the model shows as 3.
			arrowheadSizeInput.ValueSilent = (ModelInternal != null)? Mathf.CeilToInt(ModelInternal.ArrowheadSize) : 0;
			
		}

		/// <summary>
		/// Line color open: makes the other line controls and their labels passive, enables
		/// blockers 1, 3 and 4 over the background, arrowhead and text sections, and locks delete.
		/// </summary>
		private void BlockElementsExeptLineColor(bool isBlocked)
		{
			lineTopBorder.Passive = isBlocked;
			lineWeightLabel.Passive = isBlocked;
			lineWeightInput.Passive = isBlocked;
			lineTypeLabel.Passive = isBlocked;
			lineTypeComboBox.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
			section4Blocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// Line weight open: locks both line combo boxes and their labels, and leaves the slider
		/// itself active.
		/// </summary>
		private void BlockElementsExeptLineWeight(bool isBlocked)
		{
			lineTopBorder.Passive = isBlocked;
			lineColorLabel.Passive = isBlocked;
			lineColorComboBox.Passive = isBlocked;
			lineColorComboBox.Passive = isBlocked;
			lineTypeLabel.Passive = isBlocked;
			lineTypeComboBox.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
			section4Blocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptLineType(bool isBlocked)
		{
			lineTopBorder.Passive = isBlocked;
			lineColorLabel.Passive = isBlocked;
			lineColorComboBox.Passive = isBlocked;
			lineWeightLabel.Passive = isBlocked;
			lineWeightInput.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
			section4Blocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// The arrowhead methods lock only the other arrowhead control and its label, and enable
		/// blockers 1, 2 and 4.
		/// </summary>
		private void BlockElementsExeptEndArrowheadType(bool isBlocked)
		{
			arrowheadTopBorder.Passive = isBlocked;
			arrowheadSizeLabel.Passive = isBlocked;
			arrowheadSizeInput.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section2Blocker.setEnabled(isBlocked);
			section4Blocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptArrowheadSize(bool isBlocked)
		{
			arrowheadTopBorder.Passive = isBlocked;
			endArrowheadTypeLabel.Passive = isBlocked;
			endArrowheadTypeComboBox.Passive = isBlocked;
			
			section1Blocker.setEnabled(isBlocked);
			section2Blocker.setEnabled(isBlocked);
			section4Blocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// The text methods lock the other text controls, including the alignment group, and enable
		/// blockers 1, 2 and 3.
		/// </summary>
		private void BlockElementsExeptTextColor(bool isBlocked)
		{
			textTopBorder.Passive = isBlocked;
			textSizeLabel.Passive = isBlocked;
			textSizeInput.Passive = isBlocked;
			textAlignmentGroup.Passive = isBlocked;
			textAlignmentLabel.Passive = isBlocked;
			
			section1Blocker.setEnabled(isBlocked);
			section2Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptTextSizeInput(bool isBlocked)
		{
			textTopBorder.Passive = isBlocked;
			textColorLabel.Passive = isBlocked;
			textColorComboBox.Passive = isBlocked;
			textAlignmentLabel.Passive = isBlocked;
			textAlignmentGroup.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section2Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// The background methods lock the other background combo box and its label, and enable
		/// blockers 2, 3 and 4.
		/// </summary>
		private void BlockElementsExeptBackgroundColor(bool isBlocked)
		{
			backgroundTopBorder.Passive = isBlocked;
			backgroundOpacityComboBox.Passive = isBlocked;
			backgroundOpacityLabel.Passive = isBlocked;

			section2Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
			section4Blocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptBackgroundOpacity(bool isBlocked)
		{
			backgroundTopBorder.Passive = isBlocked;
			backgroundColorComboBox.Passive = isBlocked;
			backgroundColorLabel.Passive = isBlocked;

			section2Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
			section4Blocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		#endregion
	}
}
