/*
 * Adds the text controls to the primitive inspector. Awake wires the colour combo box, size input
 * and alignment group to the model viewed as ITextInspectorModel. Refresh writes the model's text
 * values back into them after the base controls are done. When the model isn't a text model, edits
 * are ignored and Refresh shows white, size 0 and left alignment.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using ui.common;
using ui.text;

namespace ui.markup
{
	/// <summary>The inspector of a text box markup: its text (colour, size, alignment) besides the fill and border a primitive has.</summary>
	public class TextInspector : PrimitiveInspector
	{
		[SerializeField]
		ComboBox textColorComboBox;

		[SerializeField]
		FloatInputWithSlider textSizeInput;

		[SerializeField]
		RadioGroup textAlignmentGroup;

		global::markup.ITextInspectorModel TextModel
		{
			// The as cast gives null when Model isn't a text model, and every handler below checks
			// for that.
			get { return Model as global::markup.ITextInspectorModel; }
		}

		public override List<iGUIElement> GetComboboxes()
		{
			var comboboxes = base.GetComboboxes();
			// Extends the base list, so callers get the primitive's combo boxes and the text
			// colour list together.
			comboboxes.Add(textColorComboBox.Items.GetComponent<iGUIElement>());
			return comboboxes;
		}

		protected override void Awake()
		{
			// The base wiring runs first, before the text handlers are added.
			base.Awake();

			textColorComboBox.Items.OnSelectedItemChanged += (RadioGroupItem item) =>
			{
				if (TextModel == null || item == null)
				{
					return;
				}
				// The item's Id is taken directly as the enum value.
				TextModel.TextColor = (global::markup.ColorTypeEnum)item.Id;
			};

			textSizeInput.OnValueWasChandged += value =>
			{
				if (TextModel == null)
				{
					return;
				}
				// The cast truncates, so 12.7 becomes 12.
				TextModel.TextSize = (int)value;
			};

			textSizeInput.OnValueModifierWasChandged += modifier =>
			{
				if (TextModel == null)
				{
					return;
				}
				TextModel.ChangeTextSize(modifier);
			};

			textAlignmentGroup.OnItemClicked += (RadioGroupItem item) =>
			{
				if (TextModel == null || item == null)
				{
					return;
				}
				TextModel.TextAlignment = (global::markup.TextAlignmentEnum)item.Id;
			};
		}

		protected override void Refresh()
		{
			base.Refresh();
			// A hidden inspector skips its own controls, though base.Refresh has already run.
			if (!IsVisible)
			{
				return;
			}
			var model = TextModel;
			textColorComboBox.Items.SelectedItemId = (int)(model != null ? model.TextColor : global::markup.ColorTypeEnum.White);
			textSizeInput.ValueSilent = model != null ? model.TextSize : 0;
			textAlignmentGroup.SelectedItemId = (int)(model != null ? model.TextAlignment : global::markup.TextAlignmentEnum.Left);
		}
	}
}
