/*
 * Base component that holds the title, layer flag, screen rectangle and iGUI holder shared by item
 * and layer views.
 */
using UnityEngine;
using iGUI;

public class CategoryElement: MonoBehaviour {

	public string Title { 
		get;
		protected set;
	}

	public bool IsLayer {
		get;
		protected set;
	}

	public Rect Position {
		get;
		set;
	}

	public iGUIElement Holder {
		get;
		protected set;
	}
}
