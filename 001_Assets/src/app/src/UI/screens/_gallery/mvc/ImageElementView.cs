/*
 * Drives how one gallery image tile looks, based on a set of visual-state flags, and passes clicks
 * on its selection control out as OnSelectWasClicked. Refresh picks selection mode when
 * InSelecionMode is set; otherwise it uses normal mode, where only the highlight shows. Reset
 * returns the tile to a blank state so it can be reused.
 */
using aux;
using iGUI;
using System;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
    public class ImageElementView : GalleryElementView 
    {
        [SerializeField] private common.MultistateButton selectionElement;

        #region Event

        public event Action OnSelectWasClicked;

        #endregion

        #region Event Handlers

        #region Unity Handlers

        protected override void Awake ()
        {
            base.Awake();
            // The lambda reads the event when the click happens, so handlers added later, or
            // cleared by Reset, take effect without re-wiring the button.
            selectionElement.clickCallback += () =>
            {
                if (OnSelectWasClicked != null) OnSelectWasClicked();
            };
        }

        #endregion

        #endregion

        #region API

        public override void Reset()
        {
            base.Reset();
            selectionElement.enabled = false;
            selectionElement.CurrentState = 0;
            // Dropping all subscribers means handlers from the tile's earlier use are never called
            // after it is reset.
            OnSelectWasClicked = null;
        }

        private void ActivateNormalMode(bool highlighted)
        {
            selectionElement.setEnabled(false);
            Holder.CurrentState = highlighted ? 1 : 0;
        }

        private void ActivateSelectionMode(bool isSelectable, bool isSelected)
        {
            selectionElement.setEnabled(isSelectable);
            selectionElement.CurrentState = isSelected ? 1 : 0;
            Holder.CurrentState = isSelected ? 1 : 0;
        }

        public override void Refresh(GalleryElementModel.VisualStateEnum state)
        {
            if (state.Has(GalleryElementModel.VisualStateEnum.InSelecionMode))
            {
                var isSelectable = state.Has(GalleryElementModel.VisualStateEnum.Selectable);
                // Selected counts only when Selectable is also set, so an element flagged Selected
                // but not Selectable shows state 0 on both the control and the holder.
                var isSelected = isSelectable && state.Has(GalleryElementModel.VisualStateEnum.Selected);
                ActivateSelectionMode(isSelectable, isSelected);
                return;
            }

            var highlighted = state.Has(GalleryElementModel.VisualStateEnum.Highlighted);
            ActivateNormalMode(highlighted);
        }

        #endregion
    }
}
