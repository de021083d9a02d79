/*
 * Model for one gallery item that owns its view and its preview texture while it is on screen.
 * Repaint spawns a pooled view when needed, starts loading content once, and pushes position,
 * title, texture and visual state into the view. After that, title and visual-state changes reach
 * the view through OnDataWasChanged, and texture changes through OnPreviewTextureWasChanged.
 * Release unloads the content and recycles the view. Content moves from UNLOADED to LOADING to
 * LOADED, and a texture that arrives after release is handed back with UnUse instead of being
 * shown.
 */
namespace ui.screens.gallery.mvc
{
	using System;
	using aux;
	using application.logic;
	
	using UnityEngine;
	using iGUI;
	
	public abstract class GalleryElementModel
	{	
	/// <summary>
	/// Values are powers of two, so one event can report several changes combined, e.g. Title |
	/// VisualState = 18.
	/// </summary>
	[Flags]
	public enum ChangesEnum : int
	{
	None = 0,
	Id = 1,
	Title = 2,
	ModificationDate = 4,
	Order = 8,
	VisualState = 16,
	Kind = 32
	}
	
	public enum ContentStateEnum : int
	{
	UNLOADED = 1,
	LOADING = 2,
	LOADED = 3
	}
	/// <summary>
	/// GalleryElementView reads only the Highlighted bit to choose the button state; the other bits
	/// are free to combine.
	/// </summary>
	[Flags]
	public enum VisualStateEnum
	{
		None            = 0,
		Highlighted     = 1,
		InSelecionMode  = 2,
		Selectable      = 4,
		Selected        = 8
	}
	

	private string _id = default (string);
	private string _title = default (string);
	
	private DateTime _modificationDate = default (DateTime);
	private int _order = default (int);
	
	private VisualStateEnum _visualState = VisualStateEnum.None;
	private GalleryScrollView _controller = default (GalleryScrollView);
	private GalleryElementView _view = default (GalleryElementView);
	
	private readonly GalleryElementView viewPrefab;
	
	public event Action<ChangesEnum> OnDataWasChanged = null;
	public event Action<ContentStateEnum> OnContentStateWasChanged = null;
	public event Action<Texture> OnPreviewTextureWasChanged = null;
	
	public abstract bool IsSelectable { get; }
	public abstract void Select(); 
	public abstract void Unselect();
	public abstract void Action();
	
	public abstract bool Delete(); 
	
	
	public abstract void Highlight();
	public abstract void Unhighlight();
	
	/// <summary>
	/// Setters skip equal values so no event fires without a real change; Id and Title raise
	/// OnDataWasChanged.
	/// </summary>
	virtual public string Id {
		get { return _id; }
		protected set {
			if (_id == value) {return;}
			_id = value;
			FierOnDataChanged(ChangesEnum.Id);
		}
	}
	
	virtual public string Title 
	{
		get {return _title;}
		protected set {
			if(_title == value) {return;}
			_title = value;
			FierOnDataChanged(ChangesEnum.Title);
		}
	}
	
	/// <summary>
	/// ModificationDate and Order are stored without raising events; a new Order reaches the view
	/// only at the next Repaint.
	/// </summary>
	virtual public DateTime ModificationDate 
	{
		get {return _modificationDate;}
		protected set {
			if(_modificationDate == value) {return;}
			_modificationDate = value;
		}
	}
		
	virtual public int Order 
	{
		get { return _order; }
		set { 
			if (_order == value) {return;}
			_order = value;
		}
	}
	
	/// <summary>
	/// Drops None so listeners never receive an empty change set.
	/// </summary>
	protected void FierOnDataChanged(ChangesEnum changes)
	{
		if ( OnDataWasChanged != null && changes != ChangesEnum.None) 
		{
			OnDataWasChanged(changes);
		}
	}
	
	public VisualStateEnum VisualState {
		get { return _visualState; }
		set {
			if(_visualState == value) {return;}
			_visualState = value;
			FierOnDataChanged (ChangesEnum.VisualState);
		}
	}
	
	public GalleryScrollView Controller 
	{
		get {return _controller;}
		protected set {
			if (_controller == value) {return;}
			_controller = value;
		}
	}
	
	public GalleryElementModel ( GalleryScrollView _controller, GalleryElementView _viewPrefab)
	{
		this.Controller = _controller;
		this.viewPrefab = _viewPrefab;
	}
	
	/// <summary>
	/// The view is created on the first paint and reused after that, and LoadContent acts only
	/// while the content is unloaded, so repeated repaints start just one preview request.
	/// </summary>
	virtual public void Repaint (float x, float y) 
	{
		if(View == null) {
			View = Spawn ();
		}
		
		LoadContent();
		View.Refresh (x, y, this.Order);
		View.Refresh (Title);
		View.Refresh (PreviewTexture);
		View.Refresh (VisualState);
	}
	
	/// <summary>
	/// After Release the model holds no view and no texture; a later Repaint spawns a fresh view
	/// and requests the preview again.
	/// </summary>
	virtual public void Release()
	{
		UnloadContent ();
		View = null;
	}
	
	/// <summary>
	/// Ignores changes while no view is attached; Id changes are not shown by the view.
	/// </summary>
	virtual public void OnDataWasChangedHandler(ChangesEnum changes)
	{
		if(View == null) {return;}
		
		if(changes.Has (ChangesEnum.Title)) {
			View.Refresh (Title);
		}
		if(changes.Has (ChangesEnum.VisualState)) {
			View.Refresh (VisualState);
		}
	}
	
	/// <summary>
	/// Swapping views moves the subscriptions: the old view is unsubscribed, reset and returned to
	/// the pool before the new one is hooked up, so a recycled view never gets another model's
	/// updates.
	/// </summary>
	public GalleryElementView View {
		get {return _view;}
		protected set {
			if(_view == value) {return;}
			if(_view != null) {
				OnPreviewTextureWasChanged -= _view.Refresh;
				OnDataWasChanged -= OnDataWasChangedHandler;
				_view.Reset ();
				_view.Recycle<GalleryElementView>();
			}
			
			_view = value;
			
			if(_view != null) {
				OnPreviewTextureWasChanged += _view.Refresh;
				OnDataWasChanged += OnDataWasChangedHandler;
			}
		}
	}
	
	virtual protected GalleryElementView Spawn ()
	{
		// The view is spawned under the controller's transform, and its name pads the order to
		// four digits: order 7, id "a" and title "b" give "0007.a - b". A plain click focuses this
		// item, a click with modifier keys is ignored here, and a double click runs Action.
		var view = viewPrefab.Spawn<GalleryElementView> (this.Controller.transform);
		view.IsVisible = true;
		view.name = string.Format ("{0:0000}.{1} - {2}", this.Order, this.Id, this.Title);
		view.OnWasClicked += delegate(EventModifiers modifiers) {
			if ( modifiers != 0 ) { return; }
			this.Controller.FocusedItem = this;
		};
		view.OnWasDoubleClicked += this.Action;
		return view;
	}
	
	public ContentStateEnum ContentState 
	{
		get { return _contentState;}
		protected set {
			if (_contentState == value) {return;}
			_contentState = value;
			if (OnContentStateWasChanged != null) {
				OnContentStateWasChanged (_contentState);
			}
		}
	}
	
	/// <summary>
	/// Replacing the texture calls UnUse on the old one, so the model keeps a use on at most one
	/// texture; on unload, listeners receive null.
	/// </summary>
	public Texture PreviewTexture 
	{
		get { return _previewTexture; }
		protected set {
			if (_previewTexture == value) 
				return;
			
			if(_previewTexture != null) {
				_previewTexture.UnUse ();
			}
			
			_previewTexture = value;
			
			
			if (OnPreviewTextureWasChanged != null ) {
				OnPreviewTextureWasChanged( _previewTexture );
			}
		}
	}
	
	/// <summary>
	/// Acts only from UNLOADED; RequestPreview answers through OnTextureLoaded, possibly later.
	/// </summary>
	protected void LoadContent ()
	{
		if(ContentState != ContentStateEnum.UNLOADED) {return;}
		ContentState = ContentStateEnum.LOADING;
		
		RequestPreview( OnTextureLoaded );
	}
	
	private ContentStateEnum _contentState = ContentStateEnum.UNLOADED;
	private Texture _previewTexture;
	
	abstract protected void RequestPreview ( Action<Texture> answer );
	
	/// <summary>
	/// In LOADING the texture is accepted and shown; in UNLOADED the item was released before the
	/// answer came, so the texture is given back; an answer in LOADED is logged as unexpected.
	/// </summary>
	private void OnTextureLoaded (Texture texture)
	{
		if(ContentState == ContentStateEnum.LOADING) {
			ContentState = ContentStateEnum.LOADED;
			PreviewTexture = texture;
			if(PreviewTexture == null)
				Debug.LogWarning ("set null texture for: " + Id);
		}
		else if(ContentState == ContentStateEnum.UNLOADED) {
			texture.UnUse ();
		}
		else {
			Debug.LogError (Id + " unexpected state: " + ContentState);
		}
			
	}
	
	/// <summary>
	/// Setting the state first means a preview answer still in flight lands in the UNLOADED branch
	/// and is released.
	/// </summary>
	protected void UnloadContent ()
	{
		ContentState = ContentStateEnum.UNLOADED;
		PreviewTexture = null;
		
	}
}
}
