/*
 * Abstract gallery element driven by an IGalleryData descriptor, with selection and highlight
 * mapped onto VisualState flags. Clicking select on the spawned view asks the controller to toggle
 * selection, so the controller's selected ids and the model's flag change together.
 */
using System.Collections.Generic;
using UnityEngine;
using aux;
using iGUI;

namespace ui.screens.gallery.mvc
{
	public abstract class ImageElementModel : GalleryElementModel
    {
		public ImageElementModel(IGalleryData data, GalleryScrollView _controller, GalleryElementView _viewPrefab)
            : base(_controller, _viewPrefab)
        {
            Descriptor = data;
			// IsSelectable is overridden to return true below, so every image model starts with
			// the Selectable flag.
			if (IsSelectable)
			{
				VisualState |= VisualStateEnum.Selectable;
			}
        }

		public abstract void Export();
		public abstract IEnumerable<float> Export(string path);

	    protected float ExportingProgress { get; set; }

		#region Data managment

		IGalleryData _descriptor;
		public virtual IGalleryData Descriptor
		{
			get
			{
				return (_descriptor);
			}
			set
			{
				if (_descriptor == value)
				{
					return;
				}

				// Copies Id, Title and DateCreated into the base model, so ModificationDate holds
				// the creation date that date sorting uses.
				_descriptor = value;
				Id = _descriptor.Id;
				Title = _descriptor.Title;
				ModificationDate = Descriptor.DateCreated;
			}
		}
		#endregion

		#region Visual state management
		public override bool IsSelectable { get { return (true); } }

		public override void Select()
		{
			VisualState |= VisualStateEnum.Selected;
		}

		public override void Unselect()
		{
			// Clears only the Selected bit and leaves the other flags.
			const int clearMask = ~ ((int)VisualStateEnum.Selected);
			VisualState &= (VisualStateEnum)clearMask;
		}

		public override void Highlight()
		{
			VisualState |= VisualStateEnum.Highlighted;
		}

		public override void Unhighlight()
		{
			const int clearMask = ~ ((int)VisualStateEnum.Highlighted);
			VisualState &= (VisualStateEnum)clearMask;
		}
		#endregion

		#region Frame update
		protected override GalleryElementView Spawn()
		{
			var viewAsImage = base.Spawn() as ImageElementView;
			viewAsImage.OnSelectWasClicked += SelectHandler;

			return (viewAsImage);
		}
		#endregion

		#region Event handlers
		/// <summary>
		/// Goes through the controller rather than toggling directly, so selectedItems stays in
		/// step.
		/// </summary>
		void SelectHandler()
		{
			if (VisualState.Has(VisualStateEnum.Selected))
			{
				Controller.UnSelectItem(this);
			}
			else
			{
				Controller.SelectItem(this);
			}
		}
		#endregion
	}
}
