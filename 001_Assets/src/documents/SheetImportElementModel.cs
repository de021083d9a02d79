/*
 * Holds one page's import state for its list row. The constructor takes the page's previews, and
 * the setters change the name, description, replaced sheet and exclusion. StartEdit and FinishEdit
 * bracket an edit whose draft lives in editingName and editingDescription. RefreshView rewires the
 * bound view's buttons to this model's events.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A row of the sheets import list: one page of an imported file, the name and description it gets, the existing sheet
/// it replaces (if any), whether it is left out, its rotation, and the edit of its name and description.
/// </summary>
public class SheetImportElementModel : ViewModelBase<SheetImportElementView>
{
	public readonly VectorDocumentDesc desc;
	public readonly string filePath;
	public readonly int pageIndx;
	/// <summary>The project's sheets (names to pick from while editing).</summary>
	public readonly List<vib.Project.Sheet> existingSheets;

	public int rotation;
	public string thumbPath;
	public string thumbPathOCR;
	public bool isLoadingRotatedImg;
	public bool selectedNew;
	public bool selectedOld;

	public string editingName = string.Empty;
	public string editingDescription = string.Empty;

	public event Action OnEdit = () => { };
	public event Action<string, string> OnEditConfirm = (name, desc) => { };
	public event Action OnEditCancel = () => { };
	public event Action OnConnectClicked = () => { };
	public event Action OnDisconnectClicked = () => { };
	public event Action OnExcludeClicked = () => { };
	public event Action OnIncludeClicked = () => { };
	public event Action OnNewPreviewClicked = () => { };
	public event Action OnOldPreviewClicked = () => { };
	public event Action OnRotateClicked = () => { };

	public SheetImportElementModel(VectorDocumentDesc desc, string filePath, int pageIndx, List<vib.Project.Sheet> existingSheets, int rotation)
	{
		this.desc = desc;
		this.filePath = filePath;
		this.pageIndx = pageIndx;
		this.existingSheets = existingSheets;
		this.rotation = rotation;
		// pageIndx must index desc.previewDescs; the row takes that page's thumbnail and OCR
		// preview paths.
		var preview = desc.previewDescs[pageIndx];
		thumbPath = preview.thumbPath;
		thumbPathOCR = preview.previewOCRpath;
		// The name and description stay empty until the caller sets them.
		sheetName = string.Empty;
		description = string.Empty;
	}

	public string sheetName { get; private set; }
	/// <summary>
	/// Unlike SetDescription, the public setter does not turn null into an empty string.
	/// </summary>
	public string description { get; set; }
	public bool isEditing { get; private set; }
	public bool isExcluded { get; private set; }
	/// <summary>The existing sheet this page replaces; null when it comes in as a new sheet.</summary>
	public vib.Project.Sheet doc2Replace { get; private set; }

	public void SetName(string name)
	{
		// null is stored as an empty string.
		sheetName = name ?? string.Empty;
	}

	public void SetDescription(string text)
	{
		description = text ?? string.Empty;
	}

	public void SetDoc2Replace(vib.Project.Sheet sheet)
	{
		// null makes the page come in as a new sheet.
		doc2Replace = sheet;
	}

	/// <summary>Whether the page is imported (true) or left out.</summary>
	public void ToggleActive(bool active)
	{
		isExcluded = !active;
	}

	public void StartEdit(string name, string text)
	{
		isEditing = true;
		// The draft starts from the given texts; the view's confirm raises OnEditConfirm with the
		// draft as it stands at that moment.
		editingName = name;
		editingDescription = text;
	}

	public void FinishEdit()
	{
		// Only leaves edit mode; copying the draft into sheetName or description is left to the
		// OnEditConfirm handlers.
		isEditing = false;
	}

	public void Refresh()
	{
		RefreshView();
	}

	protected override void RefreshView()
	{
		if (View == null)
			return;

		// Clearing first keeps each refresh from adding a second set of handlers to the view.
		View.ResetEvents();
		View.Refresh(this);
		View.OnEdit += () => OnEdit();
		View.OnEditConfirm += () => OnEditConfirm(editingName, editingDescription);
		View.OnEditCancel += () => OnEditCancel();
		View.OnConnectClicked += () => OnConnectClicked();
		View.OnDisconnectClicked += () => OnDisconnectClicked();
		View.OnExcludeClicked += () => OnExcludeClicked();
		View.OnIncludeClicked += () => OnIncludeClicked();
		// The view's imported-document and old-document clicks surface as OnNewPreviewClicked and
		// OnOldPreviewClicked.
		View.OnImportedDocClicked += () => OnNewPreviewClicked();
		View.OnOldDocClicked += () => OnOldPreviewClicked();
		View.OnRotateClicked += () => OnRotateClicked();
	}
}
