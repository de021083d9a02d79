/*
 * Turns clicks on a ToggleButton into OnSelected events that carry key modifiers, and sets the
 * button's title, position, order and on/off state from the model.
 */
using UnityEngine;
using System;

using iGUI;
using ui.common;

namespace ui.screens.gallery{	
	[RequireComponent(typeof(ToggleButton))]
	public sealed class ValueOfFilterView : MonoBehaviour {
		public const float Height = 48.0f;
		
		private ToggleButton						Holder;
		
		public event Action<EventModifiers>	OnSelected;
		
		private void Awake()
		{
			Holder		= GetComponent<ToggleButton>();
			
			// On touch platforms a single tap reports Control, so a tap acts like a modifier
			// click, while a double tap goes through the FireOnSelected overload that matches that
			// callback. On other platforms both the plain and the detailed click callbacks are
			// routed.
			if(TouchInput.TouchablePlatform)
			{
				Holder.clickCallback			+= () => 
					{FireOnSelected(EventModifiers.Control);};
				Holder.doubleClickCallback		+= FireOnSelected;
			}
			else
			{
				Holder.clickCallback			+= FireOnSelected;
				Holder.clickCallbackWithDetails	+= FireOnSelected;
			}
		}		
		
		public void Refresh(string value, bool selected, float y, int order)
		{
			Holder.Title					= value;
			Holder.positionAndSize.y		= y;
			Holder.order					= order;
			
			if(selected){
				this.Holder.On();
			}
			else{
				this.Holder.Off();
			}
		}
		
		public void Reset(bool selected)
		{
			this.OnSelected	= null;
			
			if(selected){
				this.Holder.On();
			}
			else{
				this.Holder.Off();
			}
		}
		
		private void FireOnSelected()
		{
			this.FireOnSelected(null);
		}
		
		private void FireOnSelected(EventWrapper e)
		{
			// A missing event wrapper counts as no modifiers.
			var modifiers = e != null ? e.Modifiers : EventModifiers.None;
			this.FireOnSelected(modifiers);
		}	
		
		private void FireOnSelected(EventModifiers modifiers)
		{
			if(this.OnSelected != null)
			{
				this.OnSelected(modifiers);
			}
		}		
		
	}

}
