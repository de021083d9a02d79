/*
 * Shows one detail panel for the explorer selection: a document preview, a selection count, search
 * result counts or a folder summary, or no panel at all. Each Show method first calls ShowPanel,
 * which turns on only the matching panel, and then fills in its labels. The preview's revision and
 * double-click events are raised again through this component's own events. Those events start
 * with empty handlers, so raising them needs no null check.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
public class DocumentsRightPanel : MonoBehaviour
{
	public enum ePanel
	{
		NONE,
		DOCUMENT,
		FOLDER,
		FOUND,
		SELECT
	}

	public event Action<vib.Project.Document> OnShowRevisions = (a) => { };
	public event Action<vib.Project.Document> OnPreviewDoubleClick = (a) => { };

	[SerializeField] GameObject container;
	[SerializeField] GalleryDocumentPreview documentPanel;
	[SerializeField] GameObject selectedPanel;
	[SerializeField] Text selectedLabel;
	[SerializeField] GameObject findPanel;
	[SerializeField] Text foundDocumentsLabel;
	[SerializeField] Text findFoldersLabel;
	[SerializeField] GameObject folderPanel;
	[SerializeField] Text folderName;
	[SerializeField] Text sheetsCount;

	private void Awake()
	{
		documentPanel.OnShowRevisions += (d) => { OnShowRevisions(d); };
		documentPanel.OnPreviewDoubleClick += (d) => { OnPreviewDoubleClick(d); };
	}

	/// <summary>
	/// Toggles only the outer container; the panel that was chosen stays as it was.
	/// </summary>
	public bool Visible
	{
		get { return container.activeSelf; }
		set { container.SetActive(value); }
	}

	public void ToggleEditable(bool isEditOperationsEnabled)
	{
		documentPanel.ToggleEditable(isEditOperationsEnabled);
	}

	public void ShowDocument(vib.Project.Document document)
	{
		ShowPanel(ePanel.DOCUMENT);
		documentPanel.Refresh(document);
	}

	public void ShowSelected(int docs)
	{
		ShowPanel(ePanel.SELECT);
		selectedLabel.text = string.Format(aux.UserText.XDocuments, docs);
	}

	public void ShowFound(int docs, int folders)
	{
		ShowPanel(ePanel.FOUND);
		foundDocumentsLabel.text = string.Format(aux.UserText.XDocuments, docs);
		findFoldersLabel.text = string.Format(aux.UserText.XFolders, folders);
	}

	public void ShowFolder(DocumentFolder folder)
	{
		ShowPanel(ePanel.FOLDER);
		folderName.text = folder.name;
		// Uses the folder's sheet count, not its number of direct children.
		sheetsCount.text = string.Format(aux.UserText.XDocuments, folder.CountSheets());
	}

	public void ShowEmpty()
	{
		ShowPanel(ePanel.NONE);
	}

	/// <summary>
	/// Panels are compared with NONE too, so ShowEmpty hides all four.
	/// </summary>
	void ShowPanel(ePanel panel)
	{
		documentPanel.gameObject.SetActive(panel == ePanel.DOCUMENT);
		selectedPanel.gameObject.SetActive(panel == ePanel.SELECT);
		findPanel.gameObject.SetActive(panel == ePanel.FOUND);
		folderPanel.gameObject.SetActive(panel == ePanel.FOLDER);

		// освобождаем на случай загрузки файла
		if (!documentPanel.gameObject.activeSelf)
			documentPanel.ClearPreview();
	}

}
