/*
 * Shows one scene object as a selectable row with title and info toggle buttons. Awake hooks up
 * the buttons and collects the child style controllers. Initialize then fills the row from the
 * object, sets both buttons to selected or unselected and refreshes the styles. Clicking either
 * button selects the row, raises OnTeleport, then OnSelected. Clicking info also passes the object
 * to the tooltip singleton.
 */
using UnityEngine;
using System.Collections;
using iGUI;
using System.Collections.Generic;
using static LayersTable;
using aux;
using vim;
using static SceneBuilder2;
using ui.common;
using System;
using Color = UnityEngine.Color;

using aux;

using static SceneBuilder2;

using UnityEngine;

using vim;
using aux;
using static SceneBuilder2;
using ui.common;

[RequireComponent(typeof(iGUIElement))]
public class ItemElement : CategoryElement {

	public ToggleButton infoButton;
	public ToggleButton titleButton;
	
	public ui.text.MultilineField titleLabel;
	public iGUIPanel contentHolder;

	public LayersTable.LayerState Model { get; set; }
	public SceneBuilder2.ObjectColliderMem ObjectLink { get; private set; }
	public System.Collections.Generic.IList <vim.EntryStringString> Descriptor { get; private set; }

	public bool IsRoom
	{
		get;
		private set;
	}
	
	Color defaultColor;
	Color selectedColor;
	
	public Guid Id;
	
	void Awake()
	{
		Holder = GetComponent<iGUIElement>();

		if (infoButton != null)
			infoButton.clickCallback += OnShowInfoClick;

		if (titleButton != null)
			titleButton.clickCallback += OnTitleClick;

		// titleButton must be assigned, because it is used here without a null check.
		var colloredTitleController = titleButton.GetComponent<ui.common.ToggleStyleController>();
		if(colloredTitleController)
			colloredTitleController.ColorsChanged += OnColorsChanged;

		styleControllers =base.GetComponentsInChildren<ui.common.StyleController>();
	}
	
	ui.common.StyleController[] styleControllers;

	/// <summary>
	/// Keeps the content panel's background in step with the colours of the title button's style.
	/// </summary>
	void OnColorsChanged(Color textColor,Color backgroundColor)
	{
		if(contentHolder)
			contentHolder.backgroundColor = backgroundColor;
	}

	void OnDestroy()
	{
		if (infoButton != null) {
			infoButton.clickCallback -= OnShowInfoClick;
		}
		
		if (titleButton != null) {
			titleButton.clickCallback -= OnTitleClick;
		}
	}


	public void Initialize(ObjectColliderMem objectLink, Guid Id, string title, bool isRoom, bool isSelected)
	{
		if (objectLink == null) {
			return;
		}
		
		IsRoom = isRoom;
		this.Id = Id;
		this.ObjectLink = objectLink;
		this.Descriptor = objectLink.LoadProperties ();
		Title = title;
		
		if (titleLabel != null) {
			titleLabel.Value = Title;
		}

		gameObject.name = string.Format("item_{0}", Title);
		
		IsLayer = false;

		// Both buttons get state 1 when selected and 0 otherwise, matching Select and Unselect.
		int state = 0;
		if (isSelected) {
			state = 1;
		}
		
		titleButton.CurrentState = state;
		infoButton.CurrentState = state;
		
		// Listeners from an earlier initialisation are dropped, so owners must subscribe after
		// this call.
		OnSelected = delegate { };
		OnTeleport = delegate { };

		// Update all style controllers
		if (styleControllers != null) {
			foreach (var styleController in styleControllers) {
				styleController.RefreshStyle();
			}
		}
	}

	public System.Action<ItemElement> OnSelected = delegate {};
	
	public System.Action<ItemElement> OnTeleport = delegate {};
	
	public void Select()
	{
		Select(false);
	}

	public void Unselect()
	{
		if(infoButton)
			infoButton.CurrentState = 0;
		
		if (titleButton != null) {
			titleButton.CurrentState = 0;
		}
	}
	
	/// <summary>
	/// Button states are set before any event fires, so handlers see the row already marked as
	/// selected.
	/// </summary>
	void Select(bool needToTeleport)
	{
		if(infoButton)
			infoButton.CurrentState = 1;

		if(titleButton)
			titleButton.CurrentState = 1;

		if(needToTeleport)
			Teleport();

		OnSelected(this);
	}

	private void Teleport()
	{
		if (IsRoom) {
			// Only teleports to rooms are recorded in statistics.
			Statistics.AddStat(vim.StatActionType.RoomInfoRecieved, null);
		}

		OnTeleport(this);
	}

	private void OnTitleClick()
	{
		// Closes an open tooltip before selecting. The info button does the opposite: it points
		// the tooltip at this object after selecting.
		if (Singleton<ToolTip>.Instance.IsActive) {
			Singleton<ToolTip>.Instance.IsActive = false;
		}

		Select(true);
	}
	
	public void OnShowInfoClick()
	{
		Select(true);

		Singleton<ToolTip>.Instance.SceneObject = ObjectLink;
	}
}
