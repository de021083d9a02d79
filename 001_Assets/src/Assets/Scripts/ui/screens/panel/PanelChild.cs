/*
 * Base class for views shown inside a panel: visibility and the parent transform act on the
 * iGUIElement bound in Awake, and subclasses call FireClosed to raise Closed.
 */
using UnityEngine;
using System;
using iGUI;

namespace ui.screens
{
	[RequireComponent(typeof(iGUIElement))]
	public abstract class PanelChild : MonoBehaviour
	{
       public event Action Closed;
       public abstract void Minimize();
	   public abstract void Open();

	   public virtual bool Visible
	   {
	       get
	       {
	           return Holder.enabled;
	       }

	       set
	       {
	           // Calls setEnabled only when the state actually changes.
	           if (Holder.enabled == value)
	           {
	               return;
	           }

	           Holder.setEnabled(value);
	       }
	   }

	    public Transform Parent 
		{
			get 
			{
				return Holder.transform.parent;
			}

			set 
			{
				// Reparents the holder's transform rather than this component's.
				Holder.transform.parent = value;
			}
		}

		protected iGUIElement Holder { get; private set; }

		protected virtual void Awake ()
		{
			Holder = this.GetComponent<iGUIElement>();
		}

        public virtual void Hide()
        {
            // Hiding only clears visibility; it does not raise Closed.
            Visible = false;
        }

		protected void FireClosed()
		{
		    if (Closed != null)
		    {
		        Closed();
		    }
		}
	}
}
