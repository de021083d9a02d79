/*
 * Folder node of the document tree that owns child nodes and answers queries over its whole
 * subtree: selected counts, notification sums, sheet counts, lookup by document, and the next or
 * previous node in display order. Children stay sorted with folders first and then by name. Adding
 * a child recomputes the stored paths of every sheet under it. The open state and the selection
 * and notification totals decide which coloured circle the two views draw.
 * UpdateSelectedInChildren and UpdateNotifications must therefore run before a view refresh for
 * the circles to be current.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using vib;

public class DocumentFolder : DocumentNode
{
	public DocumentFolder(string name) : base(name)
	{
	}

	public override Dictionary<string, string> description {
		get {
			return null;
		}
	}

	public override vib.Project.Sheet nodeDocument {
		get {
			return null;
		}
	}

	#region IToggleable5 implementation

	private bool _isOpen;

	/// <summary>
	/// Views are refreshed only when the value actually changes.
	/// </summary>
	public override bool isOpen
	{
		get
		{
			return _isOpen;
		}
		set
		{
			var prevFlag = _isOpen;
			_isOpen = value;

			if (prevFlag != _isOpen)
				RefreshViews();
		}
	}

	#endregion

	public override bool isFolder{ get { return true; } }

		public string inputNameString = string.Empty;

	public event System.Action OnOpenCloseFolder = () => {};

	public event System.Action<string> OnRenameFinished = (s) => {};

	/// <summary>
	/// Lists folder names from the top down, leaving out the root; for the root itself it returns
	/// an empty list.
	/// </summary>
	public List<string> GetPath()
	{
		List<string> path = new List<string>();

		for(DocumentFolder tparent = this; tparent != null; tparent = tparent.parent)
			path.Add(tparent.name);

		if (path.Any())
			path.RemoveAt(path.Count - 1);

		path.Reverse ();

		return path;
	}

	public void AddChild(DocumentNode elem)
	{
		if (elem == null)
			return;

		// The parent is set before RecalculateFilesPath because each path is built by walking up
		// the parent chain.
		elem.SetParent(this);
		children.Add(elem);
		elem.RecalculateFilesPath();
		// Example: children [sheet b, folder Z, sheet a] sort to [Z, a, b].
		children.Sort(new NameComparer());
	}

	public bool RemoveChild(DocumentNode elem)
	{
		return children.Remove(elem);
	}

	public bool ShowBlueCircle
	{
		get 
		{ 
			// Blue means some descendant is selected in multi-select mode while this folder itself
			// is not, and the folder is collapsed or filter mode is on.
			return (isFilterMode || !isOpen) && isMultiSelectMode && !isSelectedInMultiSelectMode && selectedInChildren > 0; 
		}
	}	

	public bool ShowGreenCircle
	{
		get 
		{ 
			// Green means the summed notifications are above zero outside multi-select mode, while
			// the folder is collapsed or filter mode is on.
			return (isFilterMode || !isOpen)  && !isMultiSelectMode && notifications > 0; 
		}
	}


	public override void UnselectFoldersIfNotAllChildrenSelected()
	{
		for (int i = 0; i < children.Count; i++)
		{
			var child = children[i];
			// Each child is handled first, so a subfolder that loses its selection here then
			// clears this folder as well.
			child.UnselectFoldersIfNotAllChildrenSelected();

			if (isSelectedInMultiSelectMode && !child.isSelectedInMultiSelectMode)
			{
				isSelectedInMultiSelectMode = false;
				continue;
			}
		}
	}


	#region ISelectableNode5

	/// <summary>
	/// Counts selected nodes at every depth; a selected subfolder counts itself plus its own
	/// selected descendants. Example: one selected file and a selected subfolder holding two
	/// selected files give 1 + (1 + 2) = 4.
	/// </summary>
	public override int UpdateSelectedInChildren()
	{
		int result = 0;
		for (int i = 0; i < children.Count; i++)
		{
			var child = children[i];
			if (child.isSelectedInMultiSelectMode)
				result++;
			result += child.UpdateSelectedInChildren();
		}

		selectedInChildren = result;

		return selectedInChildren;
	}

	/// <summary>
	/// Only files add to the total; a folder's own selection is not counted.
	/// </summary>
	public override int GetSelectedFilesCount()
	{
		int result = 0;
		
		for (int i = 0; i < children.Count; i++)
		{
			result += children[i].GetSelectedFilesCount();
		}

		return result;
	}

	public int CountSheets()
	{
		int result = 0;

		for (int i = 0; i < children.Count; i++)
		{
			var child = children[i];

			if (child.isFile)
				result++;
			else
			{
				var childFolder = child as DocumentFolder;

				if (childFolder != null)
					result += childFolder.CountSheets();
			}
		}

		return result;
	}

	public override DocumentFile Find(vib.Project.Document doc)
	{
		for (int i = 0; i < children.Count; i++)
		{
			var result = children[i].Find(doc);

			if (result != null)
				return result;
		}

		return null;
	}

	public DocumentFile FindNextFile(vib.Project.Document doc)
	{
		var node = Find(doc);
		if (node == null)
			return null;

		return FindNextInOrder(node, true, true, false) as DocumentFile;
	}

	public DocumentFile FindPreviousFile(vib.Project.Document doc)
	{
		var node = Find(doc);
		if (node == null)
			return null;

		return FindNextInOrder(node, false, true, false) as DocumentFile;
	}

	public DocumentNode FindPreviousElem(DocumentNode doc)
	{
		if (doc == null)
			return this;

		return FindNextInOrder(doc, false, false, true);
	}

	/// <summary>
	/// Tries the neighbouring index in the current parent. If nothing is found there, it climbs one
	/// level and repeats from the parent folder's own position. It returns null at the top, or when
	/// a node is not in its parent's list. A parentless folder searches its own children from index
	/// 0.
	/// </summary>
	public DocumentNode FindNextInOrder(DocumentNode fchild, bool next, bool searchForFilesOnly, bool onlyVisible)
	{
		DocumentFolder folder = fchild.parent;
		if (folder == null)
		{
			if (fchild.isFolder)
				return fchild.FindNextChildElementInOrder(0, next, searchForFilesOnly, onlyVisible);

			return null;
		}

		for (; folder != null; folder = folder.parent)
		{
			int index = folder.children.IndexOf(fchild);
			if (index == -1)
				return null;

			int newIndex;
			if (next)
				newIndex = index + 1;
			else
				newIndex = index - 1;
			
			var result = folder.FindNextChildElementInOrder(newIndex, next, searchForFilesOnly, onlyVisible);

			if (result != null)
				return result;

			fchild = folder;
		}

		return null;
	}

	#endregion



	public override int UpdateNotifications()
	{
		int result = 0;
		for (int i = 0; i < children.Count; i++)
		{
			var child = children[i];
			result += child.UpdateNotifications();
		}

		notifications = result;

		return notifications;
	}

	protected override void SubscribeForView1 ()
	{
		base.SubscribeForView1 ();
		((DocumentFolderItemView)View1).OnOpenClose += () => OnOpenCloseFolder();
		((DocumentFolderItemView)View1).OnRenameFinished += (str) => OnRenameFinished(str);
	}

	protected override void RefreshView1()
	{
		((DocumentFolderItemView)View1).Refresh(this);
	}

	protected override void RefreshView2()
	{
		((DocumentFolderItemView2)View2).Refresh(this);
	}

	public override void RecalculateFilesPath ()
	{
		foreach (var c in children) 
		{
			c.RecalculateFilesPath ();
		}
	}



	private class NameComparer:IComparer<DocumentNode>
	{
		public int Compare(DocumentNode x, DocumentNode y)
		{
			if (x.isFolder == y.isFolder)
				return x.name.CompareTo(y.name);
			
			return x.isFolder ?  -1 : 1;
		}
	}

}
