/*
 * Wraps one project sheet as a leaf of the document tree, caching its description texts and
 * counting its unread markers for the two row views. The node name is the last element of the
 * sheet's path. UpdateOnFileChanged reads the name and descriptions again after the sheet changes.
 * When the node is placed under a folder, RecalculateFilesPath rebuilds the sheet's stored path
 * from the parent chain and saves it, so the parent must already be set. Rename results from the
 * first view are passed on through OnRenameFinished.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vib;
using System;

public class DocumentFile : DocumentNode
{
	/// <summary>
	/// The sheet's path must be non-empty, since Last throws on an empty sequence.
	/// </summary>
	public DocumentFile(vib.Project.Sheet doc) : base(doc.path.Last ())
	{
		document = doc;
		_desc = document.GetDescriptions();

		RefreshCachedDescription();
	}

	public vib.Project.Sheet document{ get; private set; }

	public override vib.Project.Sheet nodeDocument {
		get {
			return document;
		}
	}

	private Dictionary<string,string> _desc;
	public override Dictionary<string, string> description{
		get {
			return _desc;  
		}
	}

	public string cachedDescription { get; private set; }

	public override string GetCashedDescription()
	{
		return cachedDescription;
	}

	/// <summary>
	/// Starts with an empty handler so it can be raised without a null check.
	/// </summary>
	public event Action<string,string> OnRenameFinished = (a, b)=>{};

	public void UpdateOnFileChanged()
	{
		if (document != null)
		{
			name = aux.ProjectHelper.Name(document);
			_desc = document.GetDescriptions();
			RefreshCachedDescription();
		}
	}

	private void RefreshCachedDescription()
	{
		if (document != null)
		cachedDescription = aux.DocumentHelper.GetDescription(document);
	}

	/// <summary>
	/// These hold the rename inputs while the user types, so a later Refresh puts the same text
	/// back into the fields.
	/// </summary>
	public string inputNameString = string.Empty;
	public string inputDescString = string.Empty;

	public override bool isFolder{ get { return false; } }

	public override bool isOpen { get { return false; } set { } }

	public override int UpdateSelectedInChildren()
	{
		return 0;
	}

	public override int GetSelectedFilesCount()
	{
		return isSelectedInMultiSelectMode ? 1 : 0;
	}

	public override void OnRemove()
	{
		document.Remove();
	}

	public override int UpdateNotifications()
	{
		var markers = aux.Singleton<Markers2>.Instance.GetSheetMarkers(document);

		// A marker counts when it is unread or has unread comments, and ShowNotification also
		// accepts its data.
		notifications = markers.FindAll(m => (m.marker.data.Unread || m.marker.data.UnreadComments > 0)&& aux.TypeHelper.ShowNotification(m.marker.data)).Count;

		return notifications;
	}

	public override DocumentFile Find(vib.Project.Document doc)
	{
		if (document != null && document.UUID == doc.UUID)
			return this;
		
		return null;
	}

	protected override void SubscribeForView1()
	{
		base.SubscribeForView1();
		((DocumentFileItemView)View1).OnRenameFinished += (name, desc) => OnRenameFinished(name, desc);
	}
		
	protected override void RefreshView1()
	{
		((DocumentFileItemView)View1).Refresh(this);
	}

	protected override void RefreshView2()
	{
		((DocumentFileItemView2)View2).Refresh(this);
	}

	/// <summary>
	/// Example: root R &gt; A &gt; B &gt; this file f gives the list [f, B, A, R]. The loop runs
	/// from index 2 down to 0 and stores A, B, f, so the root's name is left out. The sheet is
	/// saved only when IsChanged reports a change.
	/// </summary>
	public void RefreshAndSavePath()
	{
		List<string> path = new List<string>();

		path.Add(name);

		for(DocumentFolder tparent = parent; tparent != null; tparent = tparent.parent)
			path.Add(tparent.name);

		string s = string.Empty;

		document.path.Clear();

		for (int i = path.Count - 2; i >= 0 ; i--)
		{
			document.path.Add(path[i]);
			s += "/" + path[i];
		}

		if (document.IsChanged())
			document.SaveChanges();
	}

	public override void RecalculateFilesPath()
	{
		RefreshAndSavePath();
	}
}
