/*
 * Spreads the child items of an iGUI element across its width once, in Start, also in the editor.
 */
using UnityEngine;

[RequireComponent(typeof(iGUI.iGUIElement))]
[ExecuteInEditMode]
public class ToolbarCenter : MonoBehaviour {
	
	iGUI.iGUIElement container;
	
	void Awake()
	{
		container = GetComponent<iGUI.iGUIElement>();
	}
	
	// Use this for initialization
	void Start () {
		Reposition();
	}
	
	void Reposition()
	{
		// With fewer than two items there is nothing to spread, and the n-1 divisor below would be
		// zero.
		if (container.items.Length < 2)
			return;
		
		float borderPadding = 3;
		float setWidth = 0;
		foreach (var item in container.items)
		{
			setWidth += item.positionAndSize.width;
		}
		
		// Gap between items after a 3-unit border on each side. At or below 3, the items are
		// placed with that gap, which may be negative. For example, width 300 and three 100-wide
		// items give -3 and x = 3, 100, 197.
		float padding = (container.rect.width - 2 * borderPadding - setWidth) / (container.items.Length - 1);
		if (padding <= borderPadding)
		{
			float x = 0;
			for (int i = 0; i < container.items.Length ; i++)
			{
				container.items[i].setX( (int)(borderPadding + x + padding*i) ) ;
				x+= container.items[i].positionAndSize.width;
			}
		}
		else
		{
			// Otherwise equal gaps go before, between and after the items. For example, width 400
			// and three 100-wide items give 25 and x = 25, 150, 275.
			padding = (container.rect.width - setWidth) / (container.items.Length + 1);
			float x = 0;
			for (int i = 0; i < container.items.Length ; i++)
			{
				container.items[i].setX( (int)(padding + x + padding*i) ) ;
				x+= container.items[i].positionAndSize.width;
			}
		}
	}
}
