/*
 * Subscribes an empty click handler to this object's Area, if it has one, so the area always has a
 * click listener.
 */
using UnityEngine;
using ui.common;

public class ForceAreaEventHandler : MonoBehaviour
{
	public ForceAreaEventHandler() : base()
	{
	}
	
	
	private void Start()
	{
		var comp = GetComponent<Area>();
		if (comp)
		{
			comp.clickCallback += dumpEventHandler;
		}
	}
	
	private void dumpEventHandler()
	{
	}
}
