/*
 * Base view for one gallery item, built on a multistate button with a scale animation. It turns
 * the button's click, detailed-click and double-click callbacks into its own events. It exposes
 * position and size from the button and takes title, preview, position and highlight through its
 * Refresh overloads. Reset returns it to a blank state before the object goes back to the pool.
 */
namespace ui.screens.gallery.mvc
{
	using UnityEngine;
	using System;
	
	using ui.common;
	using ui.screens.imagegallery.mvc;
	
	[RequireComponent ( typeof(MultistateButton), typeof(ScaleAnimation))]
	abstract public class GalleryElementView : MonoBehaviour
	{
		[SerializeField]
		private Element titleElement = null;
		[SerializeField]
		private Texture defaultPreviewImage = null;
		[SerializeField]
		private iGUI.iGUIImage previewElement = null;
	
		public float Y {
			get {return this.Holder.positionAndSize.y;}
		}
		
		public float Height {
			get { return this.Holder.positionAndSize.height; }
		}
		
		public bool IsVisible {
			get {return this.Holder.enabled;}
			set { this.Holder.enabled = value;}
		}
		
		protected MultistateButton Holder { get; private set; }
		
		virtual protected void Awake ()
		{
			Holder = GetComponent<MultistateButton>();
			deleteAnimation = GetComponent<ScaleAnimation>();
			// Simple clicks report no modifiers; detailed clicks pass the event's modifiers, and
			// the model ignores clicks that carry any.
			Holder.clickCallback += delegate {
				if(OnWasClicked != null) OnWasClicked(EventModifiers.None);
			};
			Holder.clickCallbackWithDetails += delegate(EventWrapper e) {
				if(OnWasClicked != null) OnWasClicked(e.Modifiers);
			};
			Holder.doubleClickCallback += delegate(){
				if(OnWasDoubleClicked != null) OnWasDoubleClicked();
			};
		}
		
		
		public event Action<EventModifiers> OnWasClicked;
		public event Action OnWasDoubleClicked;
		
		/// <summary>
		/// Detaches from its parent, hides, clears state and placement, restores the default
		/// preview and drops all click subscribers, so a pooled view carries nothing over from its
		/// previous item.
		/// </summary>
		virtual public void Reset ()
		{
			Holder.transform.parent = null;
			this.Holder.enabled = false;
			this.Holder.CurrentState = 0;
			this.Holder.order = 0;
			this.Holder.positionAndSize.x = 0f;
			this.Holder.positionAndSize.y = 0f;
			this.titleElement.Title = "non initialized";
			this.previewElement.image = this.defaultPreviewImage;
	
			this.deleteAnimation.Reset();
			
			this.OnWasClicked = null;
			this.OnWasDoubleClicked = null;	
		}
		
		ScaleAnimation deleteAnimation;
		
		
		/// <summary>
		/// Starts the delete animation by switching its OriginalState on; the callback runs with
		/// true when AnimationFinished fires, and the handler removes itself so repeated deletes
		/// don't pile up handlers.
		/// </summary>
		virtual public void Delete (Action<bool> callback) 
		{
			Action<bool> unsubscriber = null;
			
			unsubscriber = delegate(bool obj) {
				deleteAnimation.AnimationFinished -= unsubscriber;
				callback(true);
			}
			;
			deleteAnimation.AnimationFinished += unsubscriber;
			deleteAnimation.OriginalState = true;
		}
		
		public void Refresh (float x, float y, int order)
		{
			this.Holder.positionAndSize.x = x;
			this.Holder.positionAndSize.y = y;
			
			
			this.Holder.order = order;
		}
		
	
		/// <summary>
		/// Only the Highlighted flag is shown: button state 1 when it is set, 0 otherwise.
		/// </summary>
		public virtual void Refresh ( GalleryElementModel.VisualStateEnum state ){
			this.Holder.CurrentState = state.Has(GalleryElementModel.VisualStateEnum.Highlighted) ? 1 : 0;
		}
		
		/// <summary>
		/// A null preview falls back to the default image, so items without a loaded texture still
		/// show a placeholder.
		/// </summary>
		public virtual void Refresh ( Texture preview )
		{
			this.previewElement.image = preview != null ? preview : defaultPreviewImage;
		}
		
		public virtual void Refresh ( string title )
		{
			this.titleElement.Title = title;
		}
	}
}
