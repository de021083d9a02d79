/*
 * Base for builders that fill the GalleryScrollView on the same object. At Start it creates a pool
 * of ten views from the element prefab. While connected, it builds or cancels when the scroll view
 * asks and supplies the empty-gallery text. Subclasses that override Connect or Disconnect call
 * the base version so these hooks are made and removed.
 */
namespace ui.screens.gallery.mvc
{	
	using aux;
	
	using ui.common;
	using UnityEngine;
	using iGUI;
	
	[RequireComponent ( typeof (GalleryScrollView) )]
	abstract public class GalleryElemetsBuilder : AsynchronousListBuilder
	{	
	[SerializeField]
	protected GalleryElementView elementViewPrefab;
	
	public GalleryScrollView Controller {get; private set;}
	public abstract string NoElementsMessage {get;}
	
	protected virtual void Awake()
	{
		this.Controller = GetComponent<GalleryScrollView>();
	}
	
	protected virtual void Start() {
		ObjectPoolExtensions.CreatePool(elementViewPrefab, 10);
	}
	
	public override void Connect ()
	{
		Controller.RebuildItems += this.Build;
		Controller.CancelBuilding += this.CancelBuilding;
		Controller.EmptyGalleryMessage = NoElementsMessage;
	}
	
	public override void Disconnect ()
	{
		Controller.RebuildItems -= this.Build;
		Controller.CancelBuilding -= this.CancelBuilding;
	}
}
}
