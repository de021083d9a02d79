/*
 * Base screen for galleries that connects the scroll view, close button, sort combo box and search
 * field to the current builder. Awake finds the controller and creates the search request. Start
 * then wires sorting, the filter manager and the builder, which all depend on that controller.
 * Swapping the builder disconnects and cancels the old one, clears the gallery and rebuilds if the
 * screen is visible. Build activity shows the toolbar progress and switches the empty message to
 * the loading text.
 */
namespace ui.screens.gallery.mvc
{	
	using UnityEngine;
	
	
	using ui.common;
	
	using application.logic;
	
	using vim;
	using aux;


	abstract public class GalleryScreen : ui.common.Screen
	{	
	
	[SerializeField]
	Area
		search = null;
	
	[SerializeField]
	protected Area
		closeButton = null;
	
	[SerializeField]
	protected Element
		toolbarProgressElement = null;
	
	[SerializeField] protected ExpandableComboBox orderBy = null;
	
	[SerializeField] protected GalleryElemetsBuilder galleryBuilder;
	
	[SerializeField] private SimpleFilterViewImpl searchView;
	
	protected override void Awake() 
	{
		base.Awake ();
		Controller = GetComponentInChildren<GalleryScrollView>();
		
		closeButton.clickCallback += this.Quit;
		
		Controller.SortingTypeChanged += SortingTypeChangingHandler;
		
		searchRequest = new GalleryElementModelSearchRequest(searchView, 0);
	}
	
	protected override void Start()
	{
		base.Start ();
		AnimationFinished += OnAnimationFinished;
		
		orderBy.Items.OnSelectedItemChanged += delegate(RadioGroupItem item) {
			// Combo item ids are the numeric SortingTypeEnum values; a cleared selection maps to
			// -1.
			Controller.SortingType = item != null ? (GalleryScrollView.SortingTypeEnum) item.Id : (GalleryScrollView.SortingTypeEnum) (-1);
		};
		
		filterRequestManager.ConnectRequest (searchRequest); 
		Controller.Filter = filterRequestManager;
		
		
		
		Builder = galleryBuilder;
		
		// Matches the combo box to the controller's initial sorting type; SortingTypeChanged keeps
		// the two in step afterwards.
		SortingTypeChangingHandler ( Controller.SortingType );
	}
	
	protected FilterImpl<GalleryElementModel> filterRequestManager = new FilterImpl<GalleryElementModel>();
	FilterRequest<GalleryElementModel> searchRequest;
	
	
	
	private GalleryElemetsBuilder _builder;
	public GalleryElemetsBuilder Builder {
		get {return _builder;}
		// The old builder is disconnected and cancelled before the gallery is cleared, so its late
		// results can't land in the emptied gallery.
		protected set {
			if( _builder == value ) {return;}
			if( _builder != null ) {
				_builder.Disconnect();
				_builder.CancelBuilding ();
				_builder.BuildActivated -= this.BuildActivated;
				Controller.Clear();
			}
			Debug.Log (
				"--------------------------\n  screen change builder: "
				+ _builder + " => "
				+ value
			);
			_builder = value;
			if( _builder != null ) {
				_builder.Connect();
				_builder.BuildActivated += this.BuildActivated;
			}
			if( Visible ) {
				Controller.Rebuild();
			}
		}
	}
	
	virtual protected void ClearSearch()	
	{
		searchView.TextField.Value = string.Empty;
	}
	
	virtual protected bool ToolbarPassivity {
		set {
			search.Passive = value;
			orderBy.Passive = value;
		}
	}
	
	/// <summary>
	/// An expanded screen rebuilds once its animation ends; a minimized one drops its views.
	/// </summary>
	virtual protected void OnAnimationFinished( bool minimized ) 
	{		
		if(!minimized) {
			Controller.Rebuild();
		}
		else {
			Controller.ClearView ();
		}
	}
	
	virtual protected void Quit()
	{
		Singleton<FeaturesController>.Instance.RevertState();
	}
	
	private void SortingTypeChangingHandler ( GalleryScrollView.SortingTypeEnum sortingType ) 
	{
		orderBy.Items.SelectedItemId = (int)sortingType;
	}

	/// <summary>
	/// While a build runs, the empty message shows the loading text instead of the builder's
	/// no-elements text.
	/// </summary>
	virtual protected void BuildActivated( bool active )
	{
		toolbarProgressElement.setEnabled(active);
		Controller.EmptyGalleryMessage = active ? aux.UserText.Loading : Builder.NoElementsMessage;
		
	}
	
	public GalleryScrollView Controller {get; private set;}
}
}
