/*
 * Shows one layer as a row with visibility, opacity and title controls. Initialize binds the
 * element to a LayerState, gives the state a reference back to this view, and copies its
 * visibility, opacity and passive flags into button states. Button clicks toggle the button, raise
 * VisibilityChange or OpacityChange for the owner to update the layer table, and record a
 * statistics entry. The title button opens the layer items window in the right panel.
 */
using UnityEngine;
using iGUI;

using System;
using System.Collections.Generic;

using static LayersTable;

using ui.common;
using aux;
using ui.screens;

namespace layers
{
	[RequireComponent(typeof(iGUIElement))]
	public class LayerElement : CategoryElement 
	{
	
		public ToggleButton visibilityButton;
		public ToggleButton opacityButton;
		public ui.common.Element titleButton;
		public ui.common.Element showInfo;

		#region Properties
		
		public event System.Action<LayerElement> VisibilityChange = delegate {};
		public event System.Action<LayerElement> OpacityChange = delegate {};
		
		public LayerState Model { get; set; }

		public int Id
		{
			get {
				return Model.Id;
			}
		}

		#endregion Properties
		
		protected void Awake()
		{
			Holder = GetComponent<iGUIElement>();
			
			if (visibilityButton != null) {
				visibilityButton.clickCallback += OnVisibilityClick;
			}
			
			if (opacityButton != null) {
				opacityButton.clickCallback += OnOpacityClick;
			}
			
			if (titleButton != null) {
				titleButton.clickCallback += OnShowInfoClick;
			}

			styleControllers =base.GetComponentsInChildren<ui.common.StyleController>();
		}
	
		ui.common.StyleController[] styleControllers;

		#region Methods

		public void Initialize(LayerState model)
		{
			this.Model = model;
			this.Model.View = this;
			Visible = model.Visible;
			Opaque = model.Opaque;
			Passive = model.Passive;

			Title = model.Title;
			SetTitle(Title);

			gameObject.name = string.Format("layer_{0}", Title);
			
			IsLayer = true;
			
			// Clears listeners left from earlier use, so owners must subscribe after calling
			// Initialize.
			VisibilityChange = delegate {};
			OpacityChange = delegate {};

			// Update all style controllers
			if (styleControllers != null) {
				foreach (var styleController in styleControllers) {
					styleController.RefreshStyle();
				}
			}
		}

		protected virtual void SetTitle(string title)
		{
			if (titleButton != null) {
				titleButton.Title = Title;
			}
		}
		
		public bool Visible 
		{
			set {
				if (this.visibilityButton != null) {
					// The state is inverted: visible maps to 0 and hidden to 1, and the opacity
					// button turns passive while the layer is hidden.
					this.visibilityButton.CurrentState = value? 0: 1;
				}
				
				if (opacityButton != null) {
					opacityButton.Passive = this.visibilityButton.CurrentState == 1;
				}
			}
		}
		
		public bool Opaque {
			set {
				if (this.opacityButton != null) {
					// Opaque maps to state 0 and transparent to 1.
					this.opacityButton.CurrentState = value? 0: 1;
				}
			}
		}
		
		public bool Passive {
			set {
				if (visibilityButton != null) {
					visibilityButton.passive = value;
				}

				if (opacityButton != null) {
					opacityButton.passive = value;
				}
	
				if (titleButton != null) {
					titleButton.passive = value;
				}
			}
		}
		
		private void OnVisibilityClick()
		{
			// The opacity button turns passive when the layer becomes hidden (state 1). The
			// statistic reads Model.Visible after the event, so it records whatever the handlers
			// left in the model.
			visibilityButton.Toggle();

			if(opacityButton!=null)
				opacityButton.Passive = visibilityButton.CurrentState == 1;
			
			VisibilityChange(this);

			var layerProperties = new Dictionary<string, string>() {{"is_visible", Model.Visible.ToString()}};
			Statistics.AddStat(vim.StatActionType.LayersVisibilityChanged, layerProperties);
		}
		
		private void OnOpacityClick()
		{
			opacityButton.Toggle();

			// As with visibility, the recorded value is the model's opacity after the handlers
			// have run.
			OpacityChange(this);
			var layerProperties = new Dictionary<string, string>() {{"is_opaque", Model.Opaque.ToString()}};
			Statistics.AddStat(vim.StatActionType.LayersTransparencyChanged, layerProperties);
		}
		
		protected void OnShowInfoClick()
		{
			// Shows the layer items window in the right panel and lists this layer's items by Id
			// and title.
			Singleton<RightPanel>.Instance.Child = Singleton<LayerItemsWindow>.Instance;
			Singleton<LayerItemsWindow>.Instance.UpdateListView(Id, Title, null);
		}
		
		#endregion Methods
	}
}
