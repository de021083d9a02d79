/*
 * Backs one selectable value row under a CategoryOfFilterModel and follows the same lifecycle as
 * the category model. Repaint spawns a ValueOfFilterView under the scroll view's transform when
 * none exists and refreshes it with name, selection and position; Release recycles it. The view's
 * selection clicks are forwarded as clickCallback with their key modifiers, and Selected is left
 * for the owner to change.
 */
using UnityEngine;
using System;

using iGUI;

namespace ui.screens.gallery{
	public sealed class ValueOfFilterModel : FilterElementModel {
		private readonly iGUIScrollView				holder;		
		private readonly ValueOfFilterView			viewPrefab;		
		private ValueOfFilterView					_view;

		public event Action<EventModifiers>	clickCallback;
		
		public ValueOfFilterModel(string name, CategoryOfFilterModel category, iGUIScrollView parent, ValueOfFilterView prefab)
		{
			Name		= name;
			Category	= category;
			
			holder		= parent;
			viewPrefab	= prefab;
		}		
		
		public string		Name						{get;private set;}
		public int			Order						{get;set;}

		public void Repaint(float y)
		{					
			if(this.View == null)
			{
				this.View = this.Spawn();
			}
			
			this.View.Refresh(this.Name, this.Selected, y, this.Order);
		}
		
		public void Release()
		{
			this.View = null;
		}		
		
		public bool Selected{get;set;}
		
		public CategoryOfFilterModel Category{get;private set;}		
		
		public ValueOfFilterView View
		{
			get
			{
				return this._view;
			}
			
			private set
			{
				// Assigning the current view does nothing. Replacing it detaches and recycles the
				// old one first, so each model owns at most one live view.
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
		
		private ValueOfFilterView Spawn()
		{
			var view	= this.viewPrefab.Spawn(this.holder.transform);
			view.Reset(this.Selected);
			view.name		= this.Name;
			
			view.OnSelected +=
			delegate(EventModifiers modifiers) 
			{
				if(this.clickCallback != null)
				{
					this.clickCallback(modifiers);
				}
			};
			return view;
		}
		
	}
}
