/*
 * Shows the sheet passed to Refresh and raises its two events with that document. The listeners
 * wired once in Awake read the current field at click time, so they follow later Refresh and
 * ClearPreview calls.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The documents gallery's right panel for one sheet: its name and description, a button to its revisions (an edit
/// operation: off while the project takes no edits) and a preview area that opens the sheet on a double click.
/// </summary>
public class GalleryDocumentPreview : MonoBehaviour
{
	[SerializeField]
	private Text nameText;

	[SerializeField]
	private Text descriptionText;

	[SerializeField]
	private Button revisionsButton;

	[SerializeField]
	private DoubleClickButton previewArea;

	public event Action<vib.Project.Document> OnShowRevisions = (d) => { };
	public event Action<vib.Project.Document> OnPreviewDoubleClick = (d) => { };

	private vib.Project.Document document;

	private void Awake()
	{
		revisionsButton.onClick.AddListener(() => OnShowRevisions(document));
		previewArea.onDoubleClick.AddListener(() => OnPreviewDoubleClick(document));
	}

	public void ToggleEditable(bool isEditOperationsEnabled)
	{
		revisionsButton.interactable = isEditOperationsEnabled;
	}

	public void Refresh(vib.Project.Document doc)
	{
		document = doc;
		// A document that is not a sheet is still kept for the buttons, but shows empty texts.
		var sheet = doc as vib.Project.Sheet;
		nameText.text = sheet == null ? string.Empty : aux.DocumentHelper.GetFullName(sheet);
		descriptionText.text = sheet == null ? string.Empty : aux.DocumentHelper.GetDescription(sheet);
	}

	/// <summary>Forgets the sheet shown (the panel is hidden).</summary>
	public void ClearPreview()
	{
		// After this, the revisions button and a preview double click pass null.
		document = null;
		nameText.text = string.Empty;
		descriptionText.text = string.Empty;
	}
}
