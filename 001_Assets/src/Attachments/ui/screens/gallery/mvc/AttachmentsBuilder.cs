/*
 * Fills the gallery with attachment items and keeps it in step with marker changes. A build first
 * adds the attachments already held in storage, then asks every marker to sync its comments. Each
 * pending sync raises a counter and its callback lowers it, so BuildStarted fires once when the
 * first request starts and BuildStoped fires once when the last one finishes. Marker events add or
 * remove attachments only while the gallery or the full-view screen is showing. Items are keyed by
 * their GUID string, so adding the same attachment again does nothing.
 */
namespace ui.screens.gallery.mvc
{
	using System;
	using System.Collections.Generic;
	using static vim.Marker;
	using vim;
	using aux;
	
	using ui.screens.attachments;
	
	public sealed class AttachmentsBuilder : GalleryElemetsBuilder
	{
	
	/// <summary>
	/// Shows the loading text until a project is loaded, then the empty-gallery text with the
	/// project title filled in.
	/// </summary>
	public override string NoElementsMessage 
	{ 
		get 
		{
			vib.Project project = Singleton<ProjectOpener>.Instance.LoadedProject;
			
			return project != null ? 
			    string.Format(UserText.YouDontHaveAnyAttachments, project.Title) :
			    UserText.Loading;
		} 
	}
	//times counter for parallel requests
	private int tasks;
	
	/// <summary>
	/// True while either the gallery or the attachment full view is visible; marker events that
	/// arrive at other times are dropped.
	/// </summary>
	private bool IsContextVisible {
		get {
			return Controller.IsVisible || Singleton<AttachmentFullViewScreen>.Instance.Visible;
		}
	}
	
	public override void Connect ()
	{
		base.Connect();
		// Disconnect removes these same delegates; without that the builder would keep receiving
		// marker events after detaching.
		Singleton<Markers2>.Instance.OnMarkersAdded += HandleMarkersAdded;
		Singleton<Markers2>.Instance.OnMarkerCommentsAdded += HandleMarkerCommentsAdded;
		Singleton<Markers2>.Instance.OnMarkersDeleted += HandleMarkersDeleted;
	}
	
	public override void Disconnect ()
	{
		base.Disconnect ();
		Singleton<Markers2>.Instance.OnMarkersAdded -= HandleMarkersAdded;
		Singleton<Markers2>.Instance.OnMarkerCommentsAdded -= HandleMarkerCommentsAdded;
		Singleton<Markers2>.Instance.OnMarkersDeleted -= HandleMarkersDeleted;
	}
	
	private bool IsBuildingInProgress {
		get { return this.tasks > 0; }
	}
	
	/// <summary>
	/// Only the step from zero to one announces a start, so overlapping requests produce a single
	/// BuildStarted.
	/// </summary>
	private void IncreaseTasks() {
		this.tasks++;
		if( this.tasks == 1) {
			BuildStarted ();
		}
	}
	
	/// <summary>
	/// Mirrors IncreaseTasks, with reaching zero announcing the end; it is the completion callback
	/// of SyncComments, so the counter stays balanced only if each sync calls it exactly once.
	/// </summary>
	private void DecreaseTasks() {
		this.tasks--;
		if( this.tasks == 0 ) {
			BuildStoped ();
		}
		if( this.tasks < 0 ) {
			UnityEngine.Debug.LogError ( "This shouldn't happen" );
		}
	}
	
	/// <summary>
	/// For each new marker this starts a counted comment sync and at once adds the attachments the
	/// marker already has; attachments reported afterwards through OnMarkerCommentsAdded are added
	/// by HandleMarkerCommentsAdded.
	/// </summary>
	private void HandleMarkersAdded(List<MarkerComponent> markers)
	{
		if(!IsContextVisible) {return;}
		foreach (MarkerComponent marker in markers) {
			this.IncreaseTasks ();
			Singleton<Markers2>.Instance.SyncComments ( marker.data, this.DecreaseTasks );
			this.HandleMarkerCommentsAdded (marker, TypeHelper.notNullComments(marker.data));
		}
	}
	
	private void HandleMarkerCommentsAdded (MarkerComponent marker, List<Comment> cmnts)
	{
		if(!IsContextVisible) {return;}
		List<AttachmentComment> attachmens = TypeHelper.GetAttachments ( cmnts );
		Add ( attachmens );
	}
	
	/// <summary>
	/// Gathers the attachments of all deleted markers and removes them by GUID; one that is not in
	/// the gallery only produces a warning.
	/// </summary>
	private void HandleMarkersDeleted(List<MarkerComponent> markers)
	{
		if(!IsContextVisible) {return;}
		List<AttachmentComment> attaches = new List<AttachmentComment> ();
		foreach(MarkerComponent marker in markers) {
			attaches.AddRange( TypeHelper.GetAttachments(TypeHelper.notNullComments(marker.data)));
		}
		
		Remove ( attaches );
	}
	
	
	/// <summary>
	/// Builds the internal.
	/// </summary>
	protected override void BuildInternal ()
	{
		// Stored attachments appear first, then every marker's comments are synced, and the build
		// counts as running until each sync has called back; with no markers the counter stays at
		// zero and this method raises neither BuildStarted nor BuildStoped.
		List<AttachmentComment> attaches = Singleton<AttachmentsStorage>.Instance.GetAttaches ();
		Add( attaches );
		UnityEngine.Debug.Log ( "------------------------------\n request to build attachments...." );
		
		System.Action<MarkerComponent> complete = delegate(MarkerComponent component) {
			this.IncreaseTasks ();
			Singleton<Markers2>.Instance.SyncComments ( component.data, this.DecreaseTasks );
		};
		Singleton<Markers2>.Instance.markers.ForEach ( complete );
	}
		
	private void Add (List<AttachmentComment> items)
	{
		items.ForEach ( this.Add );
	}
	
	private void Remove (List<AttachmentComment> items)
	{
		items.ForEach ( this.Remove );
	}
	
	/// <summary>
	/// Skips null items, empty ids and ids the controller already holds, so an attachment reported
	/// both by storage and by a marker appears once; new ones are wrapped in AttachGalleryWrapper
	/// and AttachmentModel, bound to this controller and the element view prefab.
	/// </summary>
	private void Add (AttachmentComment item)
	{
		if(item == null) {return;}
		
		string id = item.GUID.ToString();
		if(string.IsNullOrEmpty(id) || Controller.Find(id) != null)
		{
			return;
		}
		
		AttachGalleryWrapper gallery_wrapper = new AttachGalleryWrapper(item);
		var m = new AttachmentModel(gallery_wrapper, Controller, elementViewPrefab);
		
		if(m == null) {return;}
		
		Controller.AddItem2Gallery(m);
	}
	
	private void Remove (AttachmentComment item)
	{
		if( item == null ) {return;}
		string id = item.GUID.ToString();
		if(string.IsNullOrEmpty (id) ) {
			return;
		}
		
		bool removed = Controller.RemoveElement(id);
		
		if( !removed ) {
			UnityEngine.Debug.LogWarning ("Can't find and remove project from gallery: , Title: " + item.Filename);
		}
	}
}
}
