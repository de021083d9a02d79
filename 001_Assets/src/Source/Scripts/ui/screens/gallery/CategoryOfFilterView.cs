/*
 * Draws one filter category row on an iGUIElement: two header areas that toggle expansion, a title
 * toggle that mirrors the expanded state, a selected-count badge and a clear button. Awake wires
 * the widget callbacks into OnExpanded and OnClear, and Refresh pushes the model's state into the
 * widgets. RefreshTitle decides which of the badge and the clear button are shown, and it runs
 * again whenever the title state or the badge text changes.
 */
using UnityEngine;
using System;

using iGUI;
using ui.common;
using application.logic;

namespace ui.screens.gallery{	
	[RequireComponent(typeof(iGUIElement))]
	public sealed class CategoryOfFilterView : MonoBehaviour {
		public const float Height = 48.0f;
		
		#pragma warning disable 0169, 0649
		[SerializeField] 
		private		ToggleButton		title;
		
		[SerializeField] 
		private		Area				header1;
		
		[SerializeField] 
		private		Area				header2;
		
		[SerializeField] 
		private		iGUIElement			topLine;
		
		[SerializeField] 
		private		Element				clearFilterButton;
		
		[SerializeField] 
		private		Element				numberOfSelectedItems;
		
		private		iGUIElement			Holder;
		#pragma warning restore 0169, 0649
		
		
		public event Action<CategoryOfFilterView> OnExpanded;
		public event Action<CategoryOfFilterView> OnClear;

		public float							Y
		{
			get
			{
				return this.Holder.positionAndSize.y;
			}
		}
		
		
		private void Awake()
		{
			this.Holder		= this.GetComponent<iGUIElement>();
			
			this.header1.clickCallback  +=  delegate(){
				if(this.OnExpanded != null)
				{
					this.OnExpanded(this);
				}
			};

			this.header2.clickCallback  +=  delegate(){
				if(this.OnExpanded != null)
				{
					this.OnExpanded(this);
				}
			};
			
			this.clearFilterButton.clickCallback += 
			delegate() {
				if(this.OnClear != null){
					this.OnClear(this);
				}
			};
			
			this.title.CurrentStateChanged += 
			delegate(int state) {
				this.RefreshTitle();
			};
			
			this.numberOfSelectedItems.TitleChanged += 
			delegate(string text) {
				this.RefreshTitle();
			};
		}
		
		
		public void Reset(bool expanded)
		{
            // Drops all earlier subscribers before the model attaches its own, so an instance that
            // was used before does not call back into another model.
            this.OnExpanded = null;
            this.OnClear    = null;

			if(expanded){
				this.title.On();
			}
			else{
				this.title.Off();
			}
		}
		
		public void Refresh(string category, bool expanded, float y, int order, int numberOfSelectedValues, bool drawTopLine)
		{
			this.title.Title							= category;
			this.Holder.positionAndSize.y				= y;
			this.Holder.order							= order;
			
			if(expanded){
				this.title.On();
			}
			else{
				this.title.Off();
			}
			
			this.topLine.setEnabled(drawTopLine);
			
			// A count of zero becomes an empty badge, which RefreshTitle treats as nothing to
			// show.
			this.numberOfSelectedItems.Title	= 
				(numberOfSelectedValues > 0)	? numberOfSelectedValues.ToString()	: 
				             					string.Empty;
			
			this.RefreshTitle();
		}
		
		private void RefreshTitle()
		{
			// The badge shows only on a collapsed row and the clear button only on an expanded
			// one, and both need at least one selected value.
			this.numberOfSelectedItems.setEnabled(this.title.IsOff && !string.IsNullOrEmpty(this.numberOfSelectedItems.Title));
			
			this.clearFilterButton.setEnabled(this.title.IsOn && !string.IsNullOrEmpty(this.numberOfSelectedItems.Title));
			
			this.RefreshHeaderMargin ();
		}

		private void RefreshHeaderMargin()
		{
			RectOffset headerMargins = this.header1.margin;
			
			// Reserves a wider right margin on the header (110 instead of 48) while the clear
			// button is visible.
			headerMargins.right = this.clearFilterButton.enabled ? 110 : 48;
			
			this.header1.setMargin(headerMargins);
		}

	}

}
