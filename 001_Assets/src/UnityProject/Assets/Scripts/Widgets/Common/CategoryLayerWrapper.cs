/*
 * Wraps one layer state as a category list entry and spawns its LayerElement view. The layer's Id
 * becomes CategoryID, and its title is copied once when the wrapper is built. Clicks on the
 * spawned view reach the handlers here, which flip the layer's current visibility or opacity in
 * the LayersTable singleton.
 */
using System;

using iGUI;

using static LayersTable;
using layers;

using aux;

using UnityEngine;

public class CategoryLayerWrapper: CategoryItem
{
	public CategoryLayerWrapper(LayerState link)
	{
		Parent = null;
		this.LayerLink = link;
		
		ID = Guid.NewGuid();
		CategoryID = link.Id;
		
		IsLayer = true;
		
		Title = link.Title;
	}
	
	#region Properties
	
	public int Discipline {
		get;
		set;
	}
	
	public string Title {
		get;
		private set;
	}
	
	public bool IsLayer
	{
		get;
		private set;
	}
	
	public CategoryItem Parent {
		get;
		private set;
	}
	
	#endregion Properties
	
	public layers.LayerElement LayerPrefab {
		get;
		set;
	}

	public Guid ID {
		get;
		private set;
	}

	public int CategoryID {
		get;
		private set;
	}

	public LayerState LayerLink {
		get;
		private set;
	}

	public virtual void Spawn(Transform parent, float position)
	{
		var layer = LayerPrefab.Spawn<layers.LayerElement>(parent);
		
		layer.Initialize(LayerLink);
		// The subscriptions come after Initialize, which resets the element's event delegates and
		// would drop them.
		layer.VisibilityChange += VisibilityChangeHandler;
		layer.OpacityChange += OpacityChangeHandler;
		
		layer.Holder.positionAndSize.y = position;
	}

	public void Spawn(Transform parent, float position, bool isSelected)
	{
		this.Spawn(parent, position);
	}

	protected void VisibilityChangeHandler(layers.LayerElement sender)
	{
		// The new value is the inverse of the model's current flag, so each click toggles it.
		Singleton<LayersTable>.Instance.SetVisibility(sender.Id, !sender.Model.Visible, true);
	}

	protected void OpacityChangeHandler(layers.LayerElement sender)
	{
		Singleton<LayersTable>.Instance.SetOpaque(sender.Id, !sender.Model.Opaque, true);
	}
}
