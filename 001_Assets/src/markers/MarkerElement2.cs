/*
 * Holds per-issue list state apart from the row that draws it. SetView attaches a view and draws
 * at once, ForgetView detaches it, and Refresh and SetHighlight redraw only while a view is
 * attached. Selection is a mode plus a flag, and the flag counts only outside NORMAL. User picks
 * go through Select and raise onSelect, while the Toggle methods set mode and flag directly
 * without the callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One issue (marker) in the issue tracker's list: the marker it stands for, whether the list's filter hides it,
/// its highlight, the list's selection mode (normal, export, delete, multi-select) and whether it is picked in it.
/// Its view raises the clicks through the on* callbacks.
/// </summary>
public class MarkerElement2 : IViewLogic<MarkerElementView>
{
	public enum State
	{
		NORMAL,
		SELECT,
		DELETE,
		MULTI_SELECT
	}

	public enum eHighlight
	{
		NONE,
		WEAK,
		STRONG
	}

	/// <summary>How an issue status is shown: its color and its (localized) name.</summary>
	public class Status
	{
		public vim.Marker.StatusEnum status;
		public Color color;
		public string text;
	}

	/// <summary>
	/// One shared table for all rows. Every entry repeats its key in status, so code holding only a
	/// Status still knows which one it is.
	/// </summary>
	public static readonly Dictionary<vim.Marker.StatusEnum, Status> statuses = new Dictionary<vim.Marker.StatusEnum, Status>
	{
		{ vim.Marker.StatusEnum.none, new Status { status = vim.Marker.StatusEnum.none, color = ColorsDef.FromInt(150, 150, 150), text = "None" } },
		{ vim.Marker.StatusEnum.wip, new Status { status = vim.Marker.StatusEnum.wip, color = ColorsDef.pickerOrange, text = "In progress" } },
		{ vim.Marker.StatusEnum.rdy, new Status { status = vim.Marker.StatusEnum.rdy, color = ColorsDef.pickerBlue, text = "Ready" } },
		{ vim.Marker.StatusEnum.qa, new Status { status = vim.Marker.StatusEnum.qa, color = ColorsDef.pickerViolet, text = "QA" } },
		{ vim.Marker.StatusEnum.VALIDATED, new Status { status = vim.Marker.StatusEnum.VALIDATED, color = ColorsDef.pickerGreen, text = "Validated" } },
	};

	public Action<MarkerElement2> onArrow;
	public Action<MarkerElement2, bool> onSelect;
	public Action<MarkerElement2> onAreaClicked;
	public Action<MarkerElement2> onAreaSelectShiftClicked;
	public Action<MarkerElement2> onAreaDoubleClicked;

	public MarkerComponent markerComponent { get; private set; }

	/// <summary>Hidden by the list's filter.</summary>
	public bool isFiltered { get; set; }

	/// <summary>The list row that shows this issue now (null while scrolled out of sight).</summary>
	public MarkerElementView view { get; private set; }

	public void SetView(MarkerElementView view)
	{
		this.view = view;
		view.Show(this);
	}

	public void ForgetView()
	{
		view = null;
	}

	public eHighlight highlight { get; private set; }

	public State state { get; private set; }

	private bool selected;

	public MarkerElement2(MarkerComponent markerComponent)
	{
		this.markerComponent = markerComponent;
	}

	/// <summary>The marker changed (or was replaced by a newer copy).</summary>
	public void Refresh(MarkerComponent markerComponent)
	{
		// The view draws again only when one is attached; otherwise the next SetView shows the new
		// marker.
		this.markerComponent = markerComponent;
		if (view != null)
			view.Show(this);
	}

	public void SetHighlight(eHighlight value)
	{
		highlight = value;
		if (view != null)
			view.Show(this);
	}

	public void RefreshState(State value)
	{
		// Setting the same mode again keeps the pick, and a new mode clears it. Nothing is redrawn
		// here.
		if (state == value)
			return;
		state = value;
		selected = false;
	}

	public bool IsSelected()
	{
		// In NORMAL an issue is never selected, whatever the flag holds.
		return state != State.NORMAL && selected;
	}

	/// <summary>The user picked (or dropped) this issue in the current selection mode.</summary>
	public void Select(bool value)
	{
		// Ignored in NORMAL and when nothing changes, so onSelect fires only on a real change of
		// pick.
		if (state == State.NORMAL || selected == value)
			return;
		selected = value;
		if (onSelect != null)
			onSelect(this, selected);
	}

	// the issue in the list's export, delete or multi-select mode, picked or not (a mode shown, its pick all, its unselect)
	public void ToggleSelectForExport(bool on)
	{
		// Example: from DELETE with the issue picked, ToggleSelectForExport(false) switches to
		// SELECT and clears the pick, with no onSelect call.
		RefreshState(State.SELECT);
		selected = on;
	}

	public void ToggleSelectForDelete(bool on)
	{
		RefreshState(State.DELETE);
		selected = on;
	}

	public void ToggleMultiSelect(bool on)
	{
		RefreshState(State.MULTI_SELECT);
		selected = on;
	}
}
