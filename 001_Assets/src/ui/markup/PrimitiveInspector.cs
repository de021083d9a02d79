/*
 * Drives an inspector panel for primitive shapes, binding background controls (color, opacity) and
 * border controls (color, weight, line type) to an IPrimitiveInspectorModel. Awake wires each
 * control so that user edits are written into the model. Refresh is subscribed to the model's
 * OnModelWasChanged and copies model values back into the controls, blocking those that depend on
 * a None choice. When a dropdown or the weight input unfolds, its listener makes the rest of the
 * panel passive and enables the other section's blocker, and undoes this when it folds. Start runs
 * the first Refresh.
 */
namespace ui.markup
{
    using iGUI;
    using System.Collections.Generic;
    using UnityEngine;

    using ui.common;
    using ui.text;

    /// <summary>
    /// Unity adds an Area component automatically if the GameObject lacks one when this inspector
    /// is attached.
    /// </summary>
    [RequireComponent(typeof(Area))]
    public abstract class PrimitiveInspector : global::markup.BaseInspector
    {
        #region BaseInspector

        public override global::markup.IInspectorModel Model
        {
            get
            {
                return _model;
            }
            set
            {
                // The as-cast turns any model that does not implement IPrimitiveInspectorModel
                // into null. That detaches the current model and leaves Refresh showing defaults.
                ModelInternal = value as global::markup.IPrimitiveInspectorModel;
            }
        }

        private global::markup.IPrimitiveInspectorModel ModelInternal
        {
            get
            {
                return _model;
            }
            set
            {
                // Assigning the same instance returns early, so Refresh is never subscribed twice
                // to one model.
                if (_model == value)
                {
                    return;
                }
                if (_model != null)
                {
                    // Unsubscribing first stops a replaced model from driving this panel's Refresh
                    // after the swap; the swap itself does not call Refresh.
                    _model.OnModelWasChanged -= Refresh;
                }
                _model = value;
                if (_model != null)
                {
                    _model.OnModelWasChanged += Refresh;
                }
            }
        }

        public override List<iGUIElement> GetComboboxes()
        {
            var comboboxes = new List<ComboBox>
            {
                backgroundColorComboBox,
                backgroundOpacityComboBox,
                borderColorComboBox,
                borderLineTypeComboBox
            };
            // Each ComboBox's Items component is mapped to the iGUIElement on the same GameObject.
            // borderWeightInput is not a ComboBox and is left out, and the returned order matches
            // the list above.
            var iGUIElements = comboboxes.ConvertAll(c => c.Items.GetComponent<iGUIElement>());
            return iGUIElements;
        }

        #endregion

        #region MonoBehaviour

        protected override void Awake()
        {
            // Base Awake runs before any control is wired. Every serialized field must be
            // assigned, because each is dereferenced here without a check.
            base.Awake();

            // Attaches no-op click handlers to the blockers; the Block listeners below enable a
            // blocker over one section while a control in the other section is expanded.
            borderSectionBlocker.clickCallback += () => { };
            backgroundSectionBlocker.clickCallback += () => { };

            backgroundColorComboBox.Items.OnSelectedItemChanged += (RadioGroupItem item) =>
            {
                if (ModelInternal == null || item == null)
                {
                    return;
                }
                // The radio item Id is cast directly to the enum, so dropdown item Ids must equal
                // the enum's numeric values; Refresh casts back the other way.
                ModelInternal.BackgroundColor = (global::markup.ColorTypeEnum)item.Id;
            };
            backgroundColorComboBox.OnExpandedChanged += BlockElementsExeptBackgroundColor;

            backgroundOpacityComboBox.OnExpandedChanged += BlockElementsExeptBackgroundOpacity;

            borderColorComboBox.OnExpandedChanged += BlockElementsExeptBorderColor;

            borderWeightInput.OnIsUnfoldedWasChandged += BlockElementsExeptBorderWeight;

            borderLineTypeComboBox.OnExpandedChanged += BlockElementsExeptBorderLineType;

            backgroundOpacityComboBox.Items.OnSelectedItemChanged += (RadioGroupItem item) =>
            {
                if (ModelInternal == null || item == null)
                {
                    return;
                }
                ModelInternal.BackgroundOpacity = (global::markup.OpacityTypeEnum)item.Id;
            };

            borderColorComboBox.Items.OnSelectedItemChanged += (RadioGroupItem item) =>
            {
                if (ModelInternal == null || item == null)
                {
                    return;
                }
                ModelInternal.BorderColor = (global::markup.ColorTypeEnum)item.Id;
            };

            borderWeightInput.OnValueWasChandged += value =>
            {
                if (ModelInternal == null)
                {
                    return;
                }
                // The float from the input is truncated to int: 2.9 stores 2, and -0.5 stores 0.
                ModelInternal.BorderWeight = (int)value;
            };

            borderWeightInput.OnValueModifierWasChandged += modifier =>
            {
                if (ModelInternal == null)
                {
                    return;
                }
                // The model's ChangeBorderWeight decides the size of a relative step. The model's
                // event then triggers Refresh to update the input.
                ModelInternal.ChangeBorderWeight(modifier);
            };

            borderLineTypeComboBox.Items.OnSelectedItemChanged += (RadioGroupItem item) =>
            {
                if (ModelInternal == null || item == null)
                {
                    return;
                }
                ModelInternal.BorderLineType = (global::markup.LineTypeEnum)item.Id;
            };
        }

        protected virtual void Start()
        {
            // Start runs after every Awake, so the controls show the current model, or the
            // defaults, even if no change event has fired yet.
            Refresh();
        }

        #endregion

        protected override void Refresh()
        {
            // While the holder is hidden nothing is updated, so the controls keep whatever they
            // last showed.
            if (!holder.IsVisible())
            {
                return;
            }

            // With no model each control falls back to a default: White for colors, None for
            // opacity and line type, and 0 for weight.
            backgroundColorComboBox.Items.SelectedItemId = (int)(ModelInternal != null ? ModelInternal.BackgroundColor : global::markup.ColorTypeEnum.White);
            backgroundOpacityComboBox.Items.SelectedItemId = (int)(ModelInternal != null ? ModelInternal.BackgroundOpacity : global::markup.OpacityTypeEnum.None);
            borderColorComboBox.Items.SelectedItemId = (int)(ModelInternal != null ? ModelInternal.BorderColor : global::markup.ColorTypeEnum.White);
            borderWeightInput.ValueSilent = ModelInternal != null ? ModelInternal.BorderWeight : 0;
            borderLineTypeComboBox.Items.SelectedItemId = (int)(ModelInternal != null ? ModelInternal.BorderLineType : global::markup.LineTypeEnum.None);

            // Background color is blocked when opacity is None or there is no model; the opacity
            // dropdown itself always stays editable.
            var isBackgroundColorBlocked = ModelInternal == null || ModelInternal.BackgroundOpacity == global::markup.OpacityTypeEnum.None;
            backgroundColorComboBox.Blocked = isBackgroundColorBlocked;
            backgroundColorLabel.Blocked = isBackgroundColorBlocked;

            // Example: BorderLineType None blocks weight and color along with their labels. The
            // line type dropdown stays enabled, so a line type can be chosen again.
            var isBorderBlocked = ModelInternal == null || ModelInternal.BorderLineType == global::markup.LineTypeEnum.None;
            borderWeightInput.Blocked = isBorderBlocked;
            borderWeightLabel.Blocked = isBorderBlocked;
            borderColorComboBox.Blocked = isBorderBlocked;
            borderColorLabel.Blocked = isBorderBlocked;
        }

        #region Listeners

        /// <summary>
        /// isBlocked is the expanded state of the dropdown. True makes the title and the other
        /// background controls passive, enables the border blocker and passes the state to
        /// ToogleDeletePassive; false restores all of them.
        /// </summary>
        private void BlockElementsExeptBackgroundColor(bool isBlocked)
        {
            panelTitle.Passive = isBlocked;
            backgroundTopBorder.Passive = isBlocked;
            backgroundOpacityComboBox.Passive = isBlocked;
            backgroundOpacityLabel.Passive = isBlocked;

            borderSectionBlocker.setEnabled(isBlocked);

            borderWeightInput.Passive = isBlocked;
            ToogleDeletePassive(isBlocked);
        }

        private void BlockElementsExeptBackgroundOpacity(bool isBlocked)
        {
            panelTitle.Passive = isBlocked;
            backgroundTopBorder.Passive = isBlocked;
            backgroundColorComboBox.Passive = isBlocked;
            backgroundColorLabel.Passive = isBlocked;

            borderSectionBlocker.setEnabled(isBlocked);

            borderWeightInput.Passive = isBlocked;
            ToogleDeletePassive(isBlocked);
        }

        /// <summary>
        /// Mirrors the background listeners: the other border controls become passive, and
        /// backgroundSectionBlocker covers the whole background section, so that section needs no
        /// per-control calls.
        /// </summary>
        private void BlockElementsExeptBorderColor(bool isBlocked)
        {
            panelTitle.Passive = isBlocked;
            borderTopBorder.Passive = isBlocked;
            borderWeightInput.Passive = isBlocked;
            borderWeightLabel.Passive = isBlocked;
            borderLineTypeComboBox.Passive = isBlocked;
            borderLineTypeLabel.Passive = isBlocked;

            backgroundSectionBlocker.setEnabled(isBlocked);

            ToogleDeletePassive(isBlocked);
        }

        private void BlockElementsExeptBorderWeight(bool isBlocked)
        {
            panelTitle.Passive = isBlocked;
            borderTopBorder.Passive = isBlocked;
            borderColorComboBox.Passive = isBlocked;
            borderColorLabel.Passive = isBlocked;
            borderLineTypeComboBox.Passive = isBlocked;
            borderLineTypeLabel.Passive = isBlocked;

            backgroundSectionBlocker.setEnabled(isBlocked);

            ToogleDeletePassive(isBlocked);
        }

        private void BlockElementsExeptBorderLineType(bool isBlocked)
        {
            panelTitle.Passive = isBlocked;
            borderTopBorder.Passive = isBlocked;
            borderColorComboBox.Passive = isBlocked;
            borderColorLabel.Passive = isBlocked;
            borderWeightInput.Passive = isBlocked;
            borderWeightLabel.Passive = isBlocked;

            backgroundSectionBlocker.setEnabled(isBlocked);

            ToogleDeletePassive(isBlocked);
        }

        #endregion

        /// <summary>
        /// The bound model; null whenever no model, or one that does not implement
        /// IPrimitiveInspectorModel, has been set.
        /// </summary>
        private global::markup.IPrimitiveInspectorModel _model;

        #region Serialized fields

        [SerializeField] private ComboBox backgroundColorComboBox;
        [SerializeField] private ComboBox backgroundOpacityComboBox;
        [SerializeField] private ComboBox borderColorComboBox;
        [SerializeField] private FloatInputWithSlider borderWeightInput;
        [SerializeField] private ComboBox borderLineTypeComboBox;
        [SerializeField] private Element panelTitle;

        [SerializeField] private Element backgroundTopBorder;
        [SerializeField] private Element backgroundColorLabel;
        [SerializeField] private Element backgroundOpacityLabel;
        [SerializeField] private Element borderTopBorder;
        [SerializeField] private Element borderColorLabel;
        [SerializeField] private Element borderWeightLabel;
        [SerializeField] private Element borderLineTypeLabel;

        [SerializeField] private Element backgroundSectionBlocker;
        [SerializeField] private Element borderSectionBlocker;
        #endregion
    }
}
