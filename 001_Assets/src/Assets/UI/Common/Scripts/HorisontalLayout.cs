/*
 * Splits the width of the host iGUI element evenly among the containers that do not ignore layout.
 * Only as many as fit at minElementWidth are shown, in ascending order. Update lays them out again
 * when the width changes or a container's IgnoreLayout flag changes.
 */
using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;

[ExecuteInEditMode, RequireComponent(typeof(iGUIElement))]
public class HorisontalLayout : MonoBehaviour
{
	private iGUIElement _holder;
	
	private iGUIElement holder
	{
		get
		{
			if (_holder == null)
			{
				_holder = GetComponent<iGUIElement>();
			}
			return _holder;
		}
	}
	
	
	[SerializeField]
	private float minElementWidth = 110f;
	
	private void Awake()
	{
		for (var i = 0; i < contrallableContainers.Count; i += 1)
		{
			contrallableContainers[i].OnIgnoreLayoutChanged += () => 
			{
				forceRefresh = true;
			};
		}
		// Sorting happens only here, so changing an order value later does not reorder the layout.
		contrallableContainers.Sort((MyLayoutElement x, MyLayoutElement y) => 
		{
			return x.order.CompareTo(y.order);
		});
	}
	
	private void Update()
	{
		if (forceRefresh || holder.rect.width != lastWidth)
		{
			lastWidth = holder.rect.width;
			forceRefresh = false;
			Refresh();
		}
	}
	
	private float lastWidth;
	
	[SerializeField]
	private bool forceRefresh;
	
	[SerializeField]
	private List<MyLayoutElement> contrallableContainers = new List<MyLayoutElement>();
	
	private void Refresh()
	{
		var activeContainers = contrallableContainers.FindAll((MyLayoutElement e) => 
		{
			return !e.IgnoreLayout;
		});
		var activeCount = activeContainers.Count;
		if (activeCount == 0)
		{
			return;
		}
		// Example: a width of 350 with minElementWidth 110 fits 3. With 5 active containers, the
		// first 3 get width 116.67 and the other 2 are disabled. Any width under 110 disables them
		// all.
		var fittingCount = Mathf.FloorToInt(holder.rect.width / minElementWidth);
		var visibleCount = Mathf.Min(fittingCount, activeCount);
		var width = visibleCount > 0 ? holder.rect.width / visibleCount : 0f;
		for (var i = 0; i < activeContainers.Count; i += 1)
		{
			var visible = i < visibleCount;
			var e = activeContainers[i].element;
			e.setEnabled(visible);
			if (visible)
			{
				e.setWidth(width);
			}
		}
		holder.refreshRect();
	}
	
	[Serializable]
	public class Element2Disable
	{
		public int threshold;
		
		public iGUIElement elem;
		
		public Element2Disable() : base()
		{
		}
	}
}
