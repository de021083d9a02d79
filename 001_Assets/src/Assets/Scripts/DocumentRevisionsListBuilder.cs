/*
 * Lists the revisions of a sheet document in a filterable scroll, newest first, and lets the user
 * select one, open it in a full-screen preview, step through its neighbours there, or restore it
 * as current. Show sorts the revisions, builds one model per revision and selects the first. The
 * preview and the list share the items order, so index 0 is the latest and higher indexes are
 * older. The screen hides itself and releases everything when the application leaves the revisions
 * state, ignoring transitions to message and modal boxes. Restoring saves the document and
 * rebuilds the list from scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using amazon.lib;
using vib.db;
using static vib.Project;
using application.logic;
using aux;
using vim;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


public class DocumentRevisionsListBuilder : ReusableItemController5<DocumentRevisionModel, DocumentRevisionView>
{ }

public class DocumentRevisions : FilteredScroll<DocumentRevisionsListBuilder, DocumentRevisionModel, DocumentRevisionView>
{

    [SerializeField]
    Canvas canvas;
    [SerializeField]
    Text docRevisionText;
    [SerializeField]
    Button back;
    [SerializeField]
    Button view;
    [SerializeField]
    Button makeCurrent;
    [SerializeField]
    RevisionSheetPreview previewScreen;


    private Sheet sheetDoc;
    private DocumentRevisionModel selected;
    private DocumentRevisionModel previewRevision;


    /// <summary>
    /// Keeps the list builder's active flag matched to the canvas whenever visibility is set
    /// through this property.
    /// </summary>
    private bool VisibleCanvas
    {
        get
        {
            return canvas.enabled;
        }
        set
        {
            canvas.enabled = value;
            listBuilder.IsActive = value;
        }
    }

    private void Awake()
    {
        FeaturesController.Instance.CurrentStateChanged += HandleCurrentStateChanged;
        makeCurrent.onClick.AddListener(HandleMakeCurrent);
        back.onClick.AddListener(HandleBack);
        view.onClick.AddListener(HandleView);

        previewScreen.OnBack += PreviewScreen_OnBack;
        previewScreen.OnNext += PreviewScreen_OnNext;
        previewScreen.OnPrevious += PreviewScreen_OnPrevious;
        previewScreen.OnMakeCurrent += PreviewScreen_OnMakeCurrent;

        ConnectRequest(new DocumentRevisionSearchRequest(this.filterInput)); // create filter for views
        Init();
    }

    public void Show(Sheet sheetDoc)
    {
        Refresh(sheetDoc);
    }

    private void Refresh(Sheet sheetDoc)
    {
        List<ProjectRev> revisions = sheetDoc.Revisions();
        revisions.Sort(RevisionsCompare);
        // After RevisionsCompare the newest revision sits at index 0, which is then marked both
        // current and latest.
        int indexOfCurrent = 0; // most  recent revision always first
        if (indexOfCurrent >= 0)
        {
            this.sheetDoc = sheetDoc;
            TogglePreviewMode(false);
            docRevisionText.text = string.Format(aux.UserText.revisionsHistoryTitle, ProjectHelper.Name(sheetDoc));

			RefreshList(revisions, indexOfCurrent);

            FeaturesController.Instance.CurrentState = ScreensEnum.DOCUMENT_REVISIONS_SCREEN;
        }
	}

	void RefreshList(List<ProjectRev> revisions, int indexOfCurrent) {
        // Earlier models are released before rebuilding, so repeated Show calls do not keep stale
        // items.
        items.ForEach(it =>
            {
                it.Release();
            });
        items.Clear();


        if (revisions.Any() && indexOfCurrent >= 0 && indexOfCurrent < revisions.Count)
        {
            for(int i = 0; i < revisions.Count; i++)
            {
                // Display numbers count down from the total; for example, with 3 revisions the
                // items get 3, 2 and 1.
                DocumentRevisionModel newitem = new DocumentRevisionModel(revisions[i], revisions.Count - i);
                newitem.OnClick += () => HandleClick(newitem);
                newitem.isFiltered = !this.filter.PassFilter(newitem); // update filter state (and this indirect set dirty also)
                items.Add(newitem);
            }

            DocumentRevisionModel current = items[indexOfCurrent];
            current.isCurrent = true;
            // Selecting the current item leaves makeCurrent disabled, because Select checks
            // isCurrent.
            Select(current);
            items[0].isLatest = true;// the first element in list should have a mark "latest".
        }
        listBuilder.SetDirty();
    }


    private void HandleCurrentStateChanged(ScreensEnum from, ScreensEnum to)
    {
        // Overlays leave the revisions screen untouched, so closing a message box does not clear
        // it.
        if(to == ScreensEnum.MEASSAGE_BOX || to ==ScreensEnum.MODAL_BOX)
        {
            return;
        }
        // The screen counts as visible when either the list canvas or the preview shows, and only
        // a mismatch with the target state leads to any action.
        bool isVisisble = VisibleCanvas || previewScreen.Visible;
        bool needsToBeVisisble = to == ScreensEnum.DOCUMENT_REVISIONS_SCREEN;
        if (isVisisble == needsToBeVisisble)
        {
            return;
        }

        if (needsToBeVisisble)
        {
        }
        else
        {
            // Showing is done by Refresh through TogglePreviewMode; this branch only hides both
            // views and releases the items.
            VisibleCanvas = false;
            previewScreen.Visible = false;
            Clear();
        }
    }

    private void Select(DocumentRevisionModel model)
    {
        if (selected == model)
        {
            return; //already selected
        }

        if (selected != null)
        {
            selected.isSelected = false;
            selected.Refresh();
        }

        selected = model;

        if(selected != null)
        {
            selected.isSelected = true;
            selected.Refresh();
        }
        
        // Restoring from the list needs a selection that is not the current revision and an
        // editable project.
        makeCurrent.interactable = selected != null && !selected.isCurrent && ProjectOpener.Instance.IsProjectEditable;
    }

    private void HandleClick(DocumentRevisionModel model)
    {
        Select(model);
    }

    private void HandleBack()
    {
        FeaturesController.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
    }

    private void Clear()
    {
        items.ForEach(it =>
            {
                it.Release();
            });

        items.Clear();
        sheetDoc = null;
        previewRevision = null;
        selected = null;
        previewScreen.Clear();
    }

    private void HandleView()
    {
        if (selected != null)
        {
            // The selected item's position is passed on so the preview can step onward from it.
            int indx = items.IndexOf(selected);
            ShowPreviewSheet(indx);
            Statistics.AddStat(StatActionType.SHEET_REVISIONS_VIEW);
        }
    }
    

    void PreviewScreen_OnPrevious()
    {
        if(previewRevision != null)
        {
            int indx = items.FindIndex(t => t == previewRevision);
            // Items run from newest to oldest, so Previous moves to the next higher index, an
            // older revision; out-of-range indexes are ignored by ShowPreviewSheet.
            indx++;
            ShowPreviewSheet(indx);
        }
    }

    void PreviewScreen_OnNext()
    {
        if (previewRevision != null)
        {
            int indx = items.FindIndex(t => t == previewRevision);
            // Next moves toward index 0, the newest revision.
            indx--;
            ShowPreviewSheet(indx);
        }
    }

    private void ShowPreviewSheet(int indx)
    {
        if (indx >= 0 && indx < items.Count)
        {
            // previousEnabled is passed in SetSheet's nextEnabled slot and vice versa. The
            // preview's next button is therefore on while a newer item exists (indx > 0), and
            // previous is on while an older one does.
            bool previousEnabled = indx > 0;
            bool nextEnabled = indx < (items.Count - 1);

            previewRevision = items[indx];
            Sheet sheet = sheetDoc.SelectRevision(previewRevision.revision) as Sheet;
            if (sheet != null)
            {
                TogglePreviewMode(true);
                // core revision can not be setted current
                bool setCurrentEnabled = indx != 0 && ProjectOpener.Instance.IsProjectEditable;
                // The shown revision number matches the list numbering; for example, index 0 of 5
                // items shows 5.
                previewScreen.SetSheet(sheet, items.Count - indx, nextEnabled, previousEnabled, setCurrentEnabled);
            }
            else
            {
                Debug.LogError("SelectRevision returns null");
            }
        }
    }


    void PreviewScreen_OnBack()
    {
        TogglePreviewMode(false);
        previewScreen.Clear();
        previewRevision = null;
    }

    void HandleMakeCurrent()
    {
        if (selected != null)
        {
            MakeCurrent(selected.revision);
        }
    }

    void PreviewScreen_OnMakeCurrent()
    {
        if (previewRevision != null)
        {
            MakeCurrent(previewRevision.revision);
        }
    }
    
    private void MakeCurrent(ProjectRev rev)
    {

        Statistics.AddStat(StatActionType.SHEET_REVISIONS_SET_CURRENT);
        
        // The path is copied before RestoreRevision so its parent folders survive the restore. The
        // document keeps the last segment the restore leaves, and the path needs at least one
        // element.
        List<string> path = new List<string>(sheetDoc.path);

        sheetDoc.RestoreRevision(rev);


        // MakeCurrent method on sever old folders, document path should be updated.
        string docName = sheetDoc.path.Last();
        sheetDoc.path.Clear();
        path.RemoveAt(path.Count - 1);
        sheetDoc.path.AddRange(path);
        sheetDoc.path.Add(docName);

        sheetDoc.SaveChanges();

        // Refresh rebuilds the list from the saved document and leaves preview mode.
        Refresh(sheetDoc);
    }

    private void TogglePreviewMode(bool preview)
    {
        VisibleCanvas = !preview;
        previewScreen.Visible = preview;
    }

    class DocumentRevisionSearchRequest : SearchRequest5<DocumentRevisionModel>
    {
        public DocumentRevisionSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0)
            : base(view, orderId)
        {
        }

        /// <summary>
        /// An empty request matches everything. Otherwise the lowercased text is searched in the
        /// lowercased author, date and time strings, and in the revision string as it stands.
        /// </summary>
        public override bool MatchFilter(DocumentRevisionModel item)
        {
            if(this.StringRequest == string.Empty)
            {
                return true;
            }

            string filter = StringRequest.ToLower();
            
            return item.authorString.ToLower().Contains(filter) || item.dateString.ToLower().Contains(filter) || item.timeString.ToLower().Contains(filter) || item.revisionString.Contains(filter);
        }
    }


    /// <summary>
    /// Core-branch revisions sort ahead of all others, and within the same group higher numbers
    /// come first; for example, 3, 5, 4 order as 5, 4, 3.
    /// </summary>
    static int RevisionsCompare(ProjectRev a, ProjectRev b)
    {
        if(a.branch_type == ProjectBranchType.CORE && b.branch_type != ProjectBranchType.CORE)
        {
            return -1;
        }
        if (b.branch_type == ProjectBranchType.CORE && a.branch_type != ProjectBranchType.CORE)
        {
            return +1;
        }
        return b.number.CompareTo(a.number);
    }
}
