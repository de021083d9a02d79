/*
 * Backs one collapsible category row of the gallery filter list. It keeps the row's name, order,
 * selected-value count and expansion flags, and spawns a CategoryOfFilterView under the scroll
 * view's transform only when the row is first repainted. Clicks on the view's header and clear
 * button update this model first, then raise clickCallback or clearCallback so the owner can lay
 * the list out again. Release recycles the view, so the row can be spawned again later.
 */
using UnityEngine;
using System;

using iGUI;
using controller;
using ui.common;

namespace ui.screens.gallery{
	public sealed class CategoryOfFilterModel : FilterElementModel {
		private readonly iGUIScrollView				holder;		
		private readonly CategoryOfFilterView		viewPrefab;		
		private CategoryOfFilterView				_view;

		public event Action		clickCallback;
		public event Action		clearCallback;
		
		
		public CategoryOfFilterModel(string name, iGUIScrollView parent, CategoryOfFilterView prefab)
		{
			this.Name	= name;
			
			this.holder	= parent;
			viewPrefab	=	prefab;
		}
		
		
		public string		Name				{get;private set;}
		public int			Order				{get;set;}

		public void Repaint(float y)
		{					
			if(this.View == null)
			{
				this.View = this.Spawn();
			}
			
			this.View.Refresh(this.Name, this.Expanded, y, this.Order, this.NumberOfSelectedValues, this.DrawTopLine);			
		}
		
		public void Release()
		{
			this.View = null;
		}
		
		public bool		DrawTopLine		{get;set;}
		
		public bool		ExpandedByUser	{get;set;}
		public bool		ExpandedByValue	{get;set;}
		
		/// <summary>
		/// Open if either flag is set. Assigning sets both flags, so the next user click starts
		/// from a known state.
		/// </summary>
		public bool		Expanded 
		{
			get
			{
				return this.ExpandedByUser || this.ExpandedByValue;
			}
			
			set
			{
				this.ExpandedByValue = this.ExpandedByUser = value;
			}
		}
		
		public int		NumberOfSelectedValues	{get;set;}
		
		public CategoryOfFilterView View
		{
			get
			{
				return this._view;
			}
			
			private set
			{
				if(this._view == value)
				{
					return;
				}
				
				if(this._view != null)
				{							
					this._view.transform.parent	= null;
					this._view.Recycle();
				}
				
				this._view = value;
			}
		}
		
		private CategoryOfFilterView Spawn()
		{
			var view	= this.viewPrefab.Spawn(this.holder.transform);
			view.Reset(this.Expanded);
			view.name		= this.Name;
			
			view.OnExpanded +=
			delegate(CategoryOfFilterView arg1) 
			{
				// Toggles from the combined state and drops the value flag. With ExpandedByUser
				// false and ExpandedByValue true, a click leaves both false and the row collapses.
				this.ExpandedByUser = !this.Expanded;
				this.ExpandedByValue = false;
				
				if(this.clickCallback != null)
				{
					this.clickCallback();
				}
			};

			view.OnClear +=
			delegate(CategoryOfFilterView arg1) 
			{
				this.NumberOfSelectedValues 	= 0;
				
				if(this.clearCallback != null)
				{
					this.clearCallback();
				}
			};
			return view;
		}
		
	}
}
