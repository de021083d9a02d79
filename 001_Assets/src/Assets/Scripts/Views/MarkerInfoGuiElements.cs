/*
 * Holds serialized references to the parts of the marker info panel: the scroll view and its
 * containers, the edit widgets for title, status, tags, assignee, reporter, watchers and date, and
 * the read-only info views. It has no behaviour of its own; the public fields are the only way it
 * exposes these widgets.
 */
using iGUI;
using UnityEngine;

public class MarkerInfoGuiElements : MonoBehaviour {

	[SerializeField] public iGUIElement				infoContainer;
	[SerializeField] public iGUIScrollView			scrollView;
	[SerializeField] public iGUIElement				infoElementsContainer;	// container for all info elements

	
	// EDIT GUI ELEMENTS
	// ---------------------------------------------------------------------------------
	[SerializeField] public GUIMarkerEditTitle		guiEditTitle;
	[SerializeField] public GUIMarkerEditStatus		guiEditStatus;
	[SerializeField] public GUIMarkerEditTags		guiEditTags;
	/// <summary>
	/// Assignee and reporter share the user-selection widget type and differ only in which field
	/// holds them.
	/// </summary>
	[SerializeField] public GUIMarkerSelectUser		guiEditAssignee;
	[SerializeField] public GUIMarkerSelectUser		guiEditReporter;
	[SerializeField] public GUIMarkerEditWatchers	guiEditWatchers;
	[SerializeField] public GUIMarkerEditDate		guiEditDate;
	// ---------------------------------------------------------------------------------


	// INFO GUI ELEMENTS
	// ---------------------------------------------------------------------------------

	[SerializeField]
	public MarkerInfoId idInfo;

	[SerializeField]
	public MarkerInfoStatus status;

	[SerializeField]
	public MarkerInfoTitle title;

	[SerializeField]
	public MarkerInfoWatchers watchers;

	/// <summary>
	/// Created, deadline, assignee and reporter are all plain MarkerInfoCommonField rows.
	/// </summary>
	[SerializeField]
	public MarkerInfoCommonField created;

	[SerializeField]
	public MarkerInfoCommonField deadline;

	[SerializeField]
	public MarkerInfoCommonField assignee;

	[SerializeField]
	public MarkerInfoCommonField reporter;

	[SerializeField]
	public MarkerInfoTags tags;

	// ---------------------------------------------------------------------------------
}
