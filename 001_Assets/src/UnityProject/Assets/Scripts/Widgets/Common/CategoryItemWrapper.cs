/*
 * Wraps one scene object as an entry in a category list and spawns its ItemElement view. The
 * constructor that takes a parent copies the object's discipline up to that parent layer. Both
 * constructors give the wrapper a new Guid and a CategoryID of -1, and mark it as not a layer.
 * ItemPrefab must be set before Spawn, which clones it, places it vertically and forwards its
 * select and teleport events to this wrapper's delegates.
 */
using System;

using iGUI;

using aux;

using static SceneBuilder2;

using vim;
using layers;

using UnityEngine;

public class CategoryItemWrapper:CategoryItem
{
	ItemElement item;


	public CategoryItemWrapper(ObjectColliderMem link, CategoryLayerWrapper parent)
	{
		Parent = parent;
		ObjectColliderDef objectdef = link.GetColliderDef();
		// Without a collider definition, Discipline stays 0, and that 0 is still copied to the
		// parent.
		if (objectdef != null)
			Discipline = objectdef.discipline;
		
		if (parent != null)
			parent.Discipline = Discipline;

		Init(link);
	}


	public CategoryItemWrapper(ObjectColliderMem link)
	{
		Parent = null;
		Init(link);
	}
	
	#region Properties

	public int Discipline {
		get;
		private set;
	}
		
		
	
	public string Title
	{
		get {
			// A null name is replaced with an empty string on the returned definition before the
			// name is read again.
			if (ObjectLink.GetColliderDef().name == null) {
				ObjectLink.GetColliderDef().name = string.Empty;
			}
			return ObjectLink.GetColliderDef().name;
		}
	}

	string number = string.Empty;
	
	public string Number
	{
		get {
			// Only a non-empty result is cached, so a missing number is looked up again on every
			// read.
			if (string.IsNullOrEmpty(number)) {
				number = ObjectDescriptionHelper.GetDescriptionKeyValue(ObjectLink, "number");
			}
			return number;
		}
	}
	
	bool IsRoom
	{
		get {
			if (ObjectLink.GetColliderDef().family_name == null) {
				ObjectLink.GetColliderDef().family_name = string.Empty;
			}
			// An exact, case-sensitive match with "Rooms" decides whether the spawned item acts as
			// a room.
			return ObjectLink.GetColliderDef().family_name == "Rooms";
		}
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
	
	public ItemElement ItemPrefab {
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

	public ItemElement GetItem()
	{
		return this.item;
	}

	public System.Action<ItemElement> OnSelect = delegate {};

	public System.Action<ItemElement> OnTeleport = delegate {};

	public ObjectColliderMem ObjectLink {
		get;
		private set;
	}

	void Init(ObjectColliderMem link)
	{
		ObjectLink = link;

		ID = Guid.NewGuid();
		CategoryID = -1;
			
		IsLayer = false;
	}
	
	public void Spawn(Transform parent, float position)
	{
		Spawn(parent, position, false);
	}
	
	public void Spawn(Transform parent, float position, bool isSelected)
	{
		ItemElement item = ItemPrefab.Spawn<ItemElement>(parent);
		item.Holder.positionAndSize.y = position;
		
		// Initialize must run before these subscriptions, because it resets the item's OnSelected
		// and OnTeleport to empty delegates and would drop them.
		item.Initialize(ObjectLink, ID, Title, IsRoom, isSelected);
		item.OnSelected += OnSelect;
		item.OnTeleport += OnTeleport;

		this.item = item;
	}
}
