/*
 * Models the documents gallery's sheets tree. Each node holds its children and a link back to its
 * folder, plus the selection, filter and rename flags that the list reads. While it is in view, a
 * node also holds a pair of pooled rows and an optional highlight. SetParent, DeleteBy, Clear and
 * MoveSelectedTo change the tree; they keep parent links and children lists in step and give rows
 * back before a node leaves the tree. Keyboard navigation walks the tree in the list's order.
 * Repaint spawns a node's rows lazily, and RefreshViews redraws them from the node's state through
 * the subclasses' per-kind drawing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A node of the documents gallery's sheets tree (a folder or a sheet): its place in the tree, its selection, filter,
/// rename and notification state, and its rows in the gallery's list (spawned while the node is in view).
/// </summary>
public abstract class DocumentNode
{
	protected DocumentNode(string name)
	{
		this.name = name;
	}

	public string name { get; protected set; }

	public DocumentFolder parent { get; private set; }

	/// <summary>
	/// Children are kept in the list's order, which the navigation search follows; the tree methods
	/// below keep each child's parent pointing back at the node whose list holds it.
	/// </summary>
	public readonly List<DocumentNode> children = new List<DocumentNode>();

	public abstract vib.Project.Sheet nodeDocument { get; }

	public abstract Dictionary<string, string> description { get; }

	public abstract bool isFolder { get; }

	public bool isFile
	{
		get { return !isFolder; }
	}

	public abstract bool isOpen { get; set; }

	/// <summary>The node the gallery has selected (its row is marked, the right panel shows it).</summary>
	public bool isSelected { get; set; }

	public bool isMultiSelectMode { get; set; }

	public bool isSelectedInMultiSelectMode { get; set; }

	/// <summary>How many nodes under this one are selected in multi-select mode (UpdateSelectedInChildren counts them).</summary>
	public int selectedInChildren { get; set; }

	/// <summary>The list shows search results (a flat list) rather than the tree.</summary>
	public bool isFilterMode { get; set; }

	/// <summary>The node does not pass the gallery's filter.</summary>
	public bool isFiltered { get; set; }

	/// <summary>Marks, while the gallery refreshes the tree, the nodes still matching the project's sheets.</summary>
	public bool inPlace { get; set; }

	public bool isDisabledAsMoveToDestinaton { get; set; }

	public bool IsRenameView { get; set; }

	/// <summary>Unread issues of the sheet (of the sheets under a folder).</summary>
	public int notifications { get; set; }

	/// <summary>Indent of the row, in pixels.</summary>
	public int offset { get; set; }

	public bool ShowBlueBackground
	{
		// In multi-select mode the highlight follows the multi-select mark and ignores the single
		// selection; otherwise it follows the single selection.
		get { return isMultiSelectMode ? isSelectedInMultiSelectMode : isSelected; }
	}

	/// <summary>
	/// Events start with an empty handler so they can be raised without a null check; the rows'
	/// clicks reach them through the Subscribe methods.
	/// </summary>
	public event Action OnClick = () => { };
	public event Action OnDoubleClick = () => { };
	public event Action OnOpenClick = () => { };

	public virtual string GetCashedDescription()
	{
		return null;
	}

	public abstract int UpdateSelectedInChildren();

	public abstract int GetSelectedFilesCount();

	public abstract int UpdateNotifications();

	public abstract DocumentFile Find(vib.Project.Document doc);

	/// <summary>Writes the node's place in the tree into the paths of the sheets at and under it.</summary>
	public abstract void RecalculateFilesPath();

	/// <summary>Called for each node the user deletes: a sheet removes its document from the project.</summary>
	public virtual void OnRemove()
	{
	}

	public virtual void UnselectFoldersIfNotAllChildrenSelected()
	{
	}

	public void SetParent(DocumentFolder folder)
	{
		// Detaches from the old folder's children first, so the node is never listed under two
		// folders; setting the same folder again keeps its entry.
		if (parent != null && parent != folder)
			parent.RemoveChild(this);
		parent = folder;
	}

	/// <summary>Renames the node; the sheets at and under it get the new path.</summary>
	public void SetName(string newName)
	{
		name = newName;
		// A node with no parent (the root, or one already taken out of the tree) has no path to
		// write.
		if (parent != null)
			RecalculateFilesPath();
		RefreshViews();
	}

	/// <summary>Runs the action on this node and every node under it.</summary>
	public void RunAction(Action<DocumentNode> action)
	{
		action(this);
		// Iterates over a copy, so an action that adds or removes children does not break the
		// enumeration of the live list.
		foreach (var child in children.ToArray())
			child.RunAction(action);
	}

	/// <summary>Drops every node under this one (a project closes); the documents are not touched.</summary>
	public void Clear()
	{
		// Releases the rows of this node as well as those of every descendant.
		RunAction(t => t.Release());
		// Parent links are cut directly rather than through SetParent, which would remove each
		// child from the very list being enumerated.
		foreach (var child in children)
			child.parent = null;
		children.Clear();
	}

	/// <summary>
	/// Takes the nodes under this one that match out of the tree. Not permanently (the user deletes them): their
	/// documents are removed from the project too; permanently: the tree only drops them (their sheets are gone).
	/// </summary>
	public void DeleteBy(Func<DocumentNode, bool> match, bool permanently)
	{
		// Walks backwards so that RemoveAt does not shift the children not yet visited.
		for (int i = children.Count - 1; i >= 0; i--)
		{
			var child = children[i];
			// A child that does not match is kept and searched in; a matching child goes with its
			// whole subtree, whose nodes are not tested.
			if (!match(child))
			{
				child.DeleteBy(match, permanently);
				continue;
			}

			// Every node of the removed branch gives back its rows, and on a user delete it also
			// drops its document through OnRemove.
			child.RunAction(t =>
			{
				t.Release();
				if (!permanently)
					t.OnRemove();
			});
			children.RemoveAt(i);
			// The entry is already gone from the list, so the link is cut directly instead of
			// through SetParent.
			child.parent = null;
		}
	}

	public static void OpenHierarchyToElement(DocumentNode elem)
	{
		// Opens every folder above the element, but not the element itself, so that its row
		// becomes visible; a null element does nothing.
		for (var folder = elem == null ? null : elem.parent; folder != null; folder = folder.parent)
			folder.isOpen = true;
	}

	public bool HasSelectedElements()
	{
		if (isSelectedInMultiSelectMode)
			return true;
		// True when this node or any of its descendants carries the multi-select mark.
		return children.Exists(c => c.HasSelectedElements());
	}

	/// <summary>Whether this node or a folder above it is selected in multi-select mode.</summary>
	public bool HasSelectedParent()
	{
		for (DocumentNode node = this; node != null; node = node.parent)
			if (node.isSelectedInMultiSelectMode)
				return true;
		return false;
	}

	/// <summary>Moves the selected nodes (the topmost of each selected branch) into the folder.</summary>
	public void MoveSelectedTo(DocumentFolder destination)
	{
		var selected = new List<DocumentNode>();
		// Only the topmost marked node of each branch is collected, so a marked folder's marked
		// descendants move with it and are not moved a second time.
		CollectTopSelected(selected);

		foreach (var node in selected)
		{
			// Skips moving the destination into itself and skips nodes already in it. If the
			// destination or a folder above it is marked, nothing moves, since that would put a
			// folder inside its own branch.
			if (node != destination && node.parent != destination && !destination.HasSelectedParent())
				destination.AddChild(node);
		}
	}

	/// <summary>
	/// Starts at the children, so the node it is called on is never collected itself.
	/// </summary>
	private void CollectTopSelected(List<DocumentNode> selected)
	{
		foreach (var child in children)
		{
			if (child.isSelectedInMultiSelectMode)
				selected.Add(child);
			else
				child.CollectTopSelected(selected);
		}
	}

	/// <summary>Whether arrow keys may go to the node: it passes the filter, and is a sheet (or folders count).</summary>
	public bool IsSuitable(bool includingFolders)
	{
		return !isFiltered && (includingFolders || isFile);
	}

	/// <summary>
	/// The first suitable node, in the list's order (a folder before its children), from child <paramref name="index"/>
	/// on, going down (next) or up; going up past the first child reaches this folder. onlyVisible: not into closed folders.
	/// </summary>
	public DocumentNode FindNextChildElementInOrder(int index, bool next, bool searchForFilesOnly, bool onlyVisible)
	{
		bool includingFolders = !searchForFilesOnly;

		// Steps by one in either direction; an index outside the children ends the loop at once,
		// so going up from -1 only tests this folder.
		for (int i = index; i >= 0 && i < children.Count; i += next ? 1 : -1)
		{
			var child = children[i];
			bool enter = !onlyVisible || child.isOpen;
			DocumentNode found;

			if (next)
			{
				// Going down, a folder is tested before its children. With folders included, a
				// folder is returned itself; with files only, an open folder is entered from its
				// first child.
				if (child.IsSuitable(includingFolders))
					return child;
				found = enter ? child.FindNextChildElementInOrder(0, true, searchForFilesOnly, onlyVisible) : null;
			}
			else if (enter)
				found = child.FindNextChildElementInOrder(child.children.Count - 1, false, searchForFilesOnly, onlyVisible);
			else
				found = child.IsSuitable(includingFolders) ? child : null;

			if (found != null)
				return found;
		}

		// Going up, a folder's children are searched from the last one before the folder itself,
		// so the nested call ends here. For example, take children [A file, B open folder holding
		// C file] with files only: going up from index 1 enters B and returns C, while going down
		// from 0 returns A.
		return !next && IsSuitable(includingFolders) ? this : null;
	}

	/// <summary>The next (previous) node after <paramref name="fchild"/> in the whole tree, folders included.</summary>
	public DocumentNode FindNextInOrder(DocumentNode fchild, bool next, bool skipClosedFolders)
	{
		DocumentNode root = this;
		// Climbs to the topmost node, because the search needs the whole tree; a root that is not
		// a folder yields null.
		while (root.parent != null)
			root = root.parent;

		var rootFolder = root as DocumentFolder;
		return rootFolder == null ? null : rootFolder.FindNextInOrder(fchild, next, false, skipClosedFolders);
	}

	#region rows

	public DocumentItemView View1Prefab { get; set; }
	public DocumentItemView2 View2Prefab { get; set; }
	public ui5.ColorToggle5 grdientPrefab { get; set; }

	public RectTransform parent1 { get; set; }
	public RectTransform parent2 { get; set; }
	public RectTransform parent3 { get; set; }

	protected DocumentItemView View1 { get; private set; }
	protected DocumentItemView2 View2 { get; private set; }
	private ui5.ColorToggle5 gradient;

	public bool ViewsExists
	{
		get { return View1 != null; }
	}

	/// <summary>Shows the node's rows at <paramref name="y"/> from the list's top (spawning them if not shown).</summary>
	public void Repaint(float y, float width)
	{
		// Rows are spawned once per showing, and while View1 exists later calls only move and
		// refresh them. View2Prefab must be set whenever View1Prefab is, because it is spawned
		// without a check.
		if (View1 == null && View1Prefab != null)
		{
			View1 = View1Prefab.Spawn(parent1);
			// Handlers that a pooled row may still carry from an earlier node are cleared before
			// this node subscribes, so its clicks reach only this node.
			View1.ResetEvents();
			SubscribeForView1();

			View2 = View2Prefab.Spawn(parent2);
			View2.ResetEvents();
			SubscribeForView2();

			gradient = grdientPrefab == null ? null : grdientPrefab.Spawn(parent3);
		}

		// A node given no row prefab draws nothing.
		if (View1 == null)
			return;

		View1.Repaint(y);
		View2.Repaint(y);
		if (gradient != null)
		{
			var rect = (RectTransform)gradient.transform;
			// y counts down from the list's top, hence the negated anchored y; x is kept as it is.
			rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -y);
		}

		SetWidth(width);
		RefreshViews();
	}

	/// <summary>Gives the node's rows back to their pools (the node is out of view).</summary>
	public void Release()
	{
		if (View1 != null)
		{
			// Handlers are cleared before the row goes back to its pool, so a row reused by
			// another node does not still raise this node's events. Nulling the fields makes
			// ViewsExists false and lets the next Repaint spawn rows afresh.
			View1.BeforeRelease();
			View1.ResetEvents();
			View1.Recycle();
			View1 = null;
		}

		if (View2 != null)
		{
			View2.ResetEvents();
			View2.Recycle();
			View2 = null;
		}

		if (gradient != null)
		{
			gradient.Recycle();
			gradient = null;
		}
	}

	public void SetWidth(float width)
	{
		// There is nothing to size while the node is out of view, and a zero or negative width is
		// ignored; only View1's width follows the given width.
		if (View1 == null || width <= 0)
			return;

		var size = View1.rect.sizeDelta;
		size.x = width;
		View1.rect.sizeDelta = size;
	}

	public float GetPreferredWidth()
	{
		return View1 == null ? 0 : UnityEngine.UI.LayoutUtility.GetPreferredWidth(View1.rect);
	}

	public void RefreshViews()
	{
		if (View1 != null)
			RefreshView1();
		if (View2 != null)
			RefreshView2();
		if (gradient != null)
			gradient.SetState(ShowBlueBackground);
	}

	protected abstract void RefreshView1();

	protected abstract void RefreshView2();

	protected virtual void SubscribeForView1()
	{
		// The lambdas raise the node's events at click time, so handlers added to the node after
		// spawning still receive the clicks.
		View1.OnClick += () => OnClick();
		View1.OnDoubleClick += () => OnDoubleClick();
	}

	private void SubscribeForView2()
	{
		View2.OnClick += () => OnClick();
		View2.OnDoubleClick += () => OnDoubleClick();
		View2.OnOpenClick += () => OnOpenClick();
	}

	#endregion
}
