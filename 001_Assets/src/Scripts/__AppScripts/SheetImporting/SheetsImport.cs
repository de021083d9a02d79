/*
 * Drives the sheet import screen. Show turns each page of each imported file into a
 * SheetImportElementModel, caches its thumbnails, and picks a starting name and possible link to
 * an existing project sheet. It then switches the screen state, and HandleCurrentStateChanged
 * shows the canvas. Item events come back here to edit names, link or unlink existing sheets,
 * exclude pages, rotate them and open previews, while names are kept unique through
 * DocumentHelper.GenerateNewName. HandleDone writes the included items into the loaded project,
 * and leaving the screen releases the items and deletes their thumbnail files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using application.logic;
using aux;
using textures;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using vib;
using vim;
using Vector2 = UnityEngine.Vector2;
using vim4;
using Sheet = vib.Project.Sheet;

public class SheetsImport : MonoBehaviour
{
    /// <summary>
    /// Height kept for the list while the preview is open; ToggleLayout gives the rest of the
    /// container to previewSpace.
    /// </summary>
    public const float ListPreviewModeHeight = 309;

    [SerializeField] private Canvas canvas;
    [SerializeField] private SheetImportListBuilder listBuilder;
    [SerializeField] private SelectDocumentPanel selectDocumentPanel;
    [SerializeField] private RectTransform selectDocumentBlockClickPanel;
    [SerializeField] private TextButtonToggle5 useOCR;
    [SerializeField] private Button Done, Cancel;
    [SerializeField] private GameObject topBar;
    [SerializeField] private RectTransform verticalLayoutContainer;
    [SerializeField] private RectTransform listPanel;
    [SerializeField] private ImportSheetPreview preview;
    [SerializeField] private LayoutElement previewSpace;

    /// <summary>
    /// Folder path the new sheets go under; set by Show and used by HandleDone both to build sheet
    /// paths and to reopen the gallery.
    /// </summary>
    private List<string> path;

    /// <summary>
    /// One model per page, in file then page order; Awake hands this same list to listBuilder, so
    /// it is cleared and refilled in place, never replaced.
    /// </summary>
    [NonSerialized]
    public List<SheetImportElementModel> items = new List<SheetImportElementModel>();

    /// <summary>
    /// Setting it also toggles the list builder and pixel-perfect mode, and a hidden-to-shown
    /// change resets the layout to list mode.
    /// </summary>
    private bool Visible
    {
        get { return canvas.enabled; }
        set
        {
            var oldState = canvas.enabled;
            canvas.enabled = value;
            listBuilder.IsActive = value;

            if (oldState != canvas.enabled && canvas.enabled)
            {
                ToggleLayout(false);
            }

            PixelPerfect = value;
        }
    }

    /// <summary>
    /// A nested canvas must turn on overridePixelPerfect, or the parent canvas setting wins over
    /// the value set here.
    /// </summary>
    protected bool PixelPerfect
    {
        set
        {
            if (!canvas.isRootCanvas)
            {
                canvas.overridePixelPerfect = true;
            }

            canvas.pixelPerfect = value;
        }
    }

    private void Awake()
    {
        Singleton<FeaturesController>.Instance.CurrentStateChanged += HandleCurrentStateChanged;

        listBuilder.LinkList(items);

        Done.onClick.AddListener(HandleDone);
        Cancel.onClick.AddListener(HandleCancel);
        // Keeps the click-blocking panel shown, placed and sized with the document selection
        // panel; the rect's y is negated when copied to anchoredPosition.
        selectDocumentPanel.OnVisibilityChanged += vis => selectDocumentBlockClickPanel.gameObject.SetActive(vis);
        selectDocumentPanel.OnPositionChanged +=
            (rect) =>
            {
                selectDocumentBlockClickPanel.anchoredPosition = new Vector2(rect.position.x, -rect.position.y);
                selectDocumentBlockClickPanel.sizeDelta = rect.size;
            };
        preview.OnClose += Preview_OnClose;
        this.useOCR.gameObject.SetActive(false);
    }

    private void useOCR_clickCallback()
    {

    }

    /// <summary>
    /// Applies a name typed in edit mode. If another included new item already uses that name, the
    /// item is unlinked and renamed from it. Otherwise, if an existing sheet has exactly that name,
    /// linking to it is tried, possibly behind a confirmation, and the name is then made unique
    /// again. It starts from the typed name if the item ended up on that sheet, or from its current
    /// name if not. onFinish runs on every path, possibly later.
    /// </summary>
    private void TrySetNameAndAskIfConnected(string name, SheetImportElementModel item, Action onFinish)
    {
        // A no-op default lets every branch call onFinish without a check.
        if (onFinish == null)
            onFinish = () => { };

        var newName = GetUniqueNameBetweenOtherNewDocs(name, item);
        // A changed result means another included new item already holds this name.
        if (newName != name)
        {
            ChangeDocumentAndUpdateName(item, null, name);
            onFinish();
            return;
        }

        var sheets = SheetsHelper.GetSheets();
        var sheetDoc = sheets.Find(s => s.Name() == name);

        if (sheetDoc != null)
        {
            Action reconnect = () =>
            {
                //perform reconnecting
                if (item.doc2Replace != null && item.doc2Replace.UUID == sheetDoc.UUID)
                {
                    item.SetName(GetUniqueNameBetweenAllOther(name, item));
                    item.Refresh();
                }
                else
                {
                    item.SetName(GetUniqueNameBetweenAllOther(item.sheetName, item));
                    item.Refresh();
                }

                onFinish();
            };

            TryLinkSheet(item, sheetDoc, reconnect);
        }
        else
        {
            item.SetName(GetUniqueNameBetweenAllOther(name, item));
            onFinish();
        }
    }

    /// <summary>
    /// Starting name and link for a page in Show, with no confirmation asked. The name is first
    /// made unique among the other new items. If it then matches an existing sheet that no other
    /// item links, the item is linked to that sheet; if another item holds it, the item stays
    /// unlinked under that name made unique.
    /// </summary>
    private void TrySetNameAndLink(string name, SheetImportElementModel item)
    {
        name = GetUniqueNameBetweenOtherNewDocs(name, item);

        var sheets = SheetsHelper.GetSheets();
        var sheetDoc = sheets.Find(s => s.Name() == name);

        if (sheetDoc != null)
        {
            //find item of sheet we want to connect
            var alreadyLinkedItem = items.Find(t => t.doc2Replace != null && t.doc2Replace.UUID == sheetDoc.UUID);

            if (alreadyLinkedItem == item)
            {
                //performing reconnect - do nothing
                item.SetName(GetUniqueNameBetweenAllOther(name, item));
                return;
            }
            var notNull = alreadyLinkedItem != null;

            if (notNull)
            {
                ChangeDocumentAndUpdateName(item, null, name);
            }

            else
            {
                ChangeDocumentAndUpdateName(item, sheetDoc, name);
            }
        }
        else
        {
            item.SetName(GetUniqueNameBetweenAllOther(name, item));
        }
    }

    /// <summary>
    /// Unique against the full set of names the project would have after import, as built by
    /// GetAllExcludeNamesForItem.
    /// </summary>
    private string GetUniqueNameBetweenAllOther(string name, SheetImportElementModel item)
    {
        var excludeNames = GetAllExcludeNamesForItem(item);
        return DocumentHelper.GenerateNewName(name, excludeNames);
    }

    /// <summary>
    /// Checks only the pending names of other included items, not existing sheets; excluded items
    /// and the item itself do not block a name.
    /// </summary>
    private string GetUniqueNameBetweenOtherNewDocs(string name, SheetImportElementModel excludeItem)
    {
        var excludeNames = items.FindAll(t => t != excludeItem && !t.isExcluded).ConvertAll(t2 => t2.sheetName);
        return DocumentHelper.GenerateNewName(name, excludeNames);
    }

    /// <summary>
    /// Builds the names the project would end with, leaving out the item's own linked sheet. Each
    /// sheet linked by another included item shows that item's pending name, and the pending names
    /// of other included unlinked items are added. Example: sheets X and Y, another item linked to
    /// Y named Z, and a third unlinked item named W give X, Z, W.
    /// </summary>
    private List<string> GetAllExcludeNamesForItem(SheetImportElementModel item)
    {
        //get all sheets
        var sheets = SheetsHelper.GetSheets();

        //exclude sheet of this item
        if (item.doc2Replace != null)
        {
            sheets = sheets.FindAll(s => s.UUID != item.doc2Replace.UUID);
        }

        var names = sheets.ConvertAll<string>(s => s.Name());

        //change names of sheets we want to connect
        foreach (var model in items)
        {
            if(model == item)
                continue;

            if (model.isExcluded)
                continue;

            if (model.doc2Replace != null)
            {
                // Indexes found in sheets fit names only because names was built from this same
                // filtered list in the same order.
                var index = sheets.FindIndex(s => s.UUID == model.doc2Replace.UUID);
                if(index >= 0)
                    names[index] = model.sheetName;
            }
            else
            {
                names.Add(model.sheetName);
            }
        }

        return names;
    }

    //docs come from the pdf importer
    public void Show(List<string> path, List<VectorDocumentDesc> pagesList, List<string> filePaths)
    {
        useOCR.SetState(true);

        this.path = path;

        //set models list to an empty state.........................................
        items.ForEach(it => it.Release());
        items.Clear();

        if (pagesList.Count != filePaths.Count)
            return;

        var sheets = SheetsHelper.GetSheets();

        for (int fileIndx = 0; fileIndx < pagesList.Count; fileIndx++)
        {
            var filePath = filePaths[fileIndx];
            var desc = pagesList[fileIndx];

            var fileName = Path.GetFileName(filePath);

            // Each page becomes one model; previewDescs is indexed by page.
            for (int pageIndx = 0; pageIndx < desc.pagesCount; pageIndx++)
            {
                var preview = desc.previewDescs[pageIndx];
                var name = GetDocName(preview.sheetNameOCR, fileName, pageIndx, desc.pagesCount);

                var pathThumb = preview.thumbPath;

                var imageBytes = File.ReadAllBytes(pathThumb);

                // Remove then Add replaces any texture cached under this path with the bytes just
                // read, for both the thumbnail and the OCR preview.
                TextureCache.Remove(pathThumb);
                TextureCache.Add(pathThumb, imageBytes, FilterMode.Point, true);

                var pathThumbOCR = preview.previewOCRpath;

                var imageBytesOCR = File.ReadAllBytes(pathThumbOCR);

                TextureCache.Remove(pathThumbOCR);
                TextureCache.Add(pathThumbOCR, imageBytesOCR, FilterMode.Point, true);

                var newitem = new SheetImportElementModel(desc, filePath, pageIndx, sheets, 0);

                // Named and linked before it joins items, so the lookups inside do not see this
                // model.
                TrySetNameAndLink(name, newitem);

                // Each handler captures its own model, so an event always acts on the row that
                // raised it.
                newitem.OnEdit += () => Item_OnEdit(newitem);
                newitem.OnEditConfirm += (newName, newDesc) => Item_OnEditConfirm(newitem, newName, newDesc);
                newitem.OnEditCancel += () => Item_OnEditCancel(newitem);
                newitem.OnConnectClicked += () => Item_OnConnectClicked(newitem);
                newitem.OnDisconnectClicked += () => Item_OnDisconnectClicked(newitem);
                newitem.OnExcludeClicked += () => Item_OnExcludeClicked(newitem);
                newitem.OnIncludeClicked += () => Item_OnIncludeClicked(newitem);
                newitem.OnNewPreviewClicked += () => Item_OnNewPreviewClicked(newitem);
                newitem.OnOldPreviewClicked += () => Item_OnOldPreviewClicked(newitem);
                newitem.OnRotateClicked += () => Item_OnRotateClicked(newitem);

                items.Add(newitem);
            }
        }

        listBuilder.SetDirty();
        // Visibility follows the screen state through HandleCurrentStateChanged.
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_IMPORT_SCREEN;
    }

    /// <summary>
    /// Renames every item from OCR text or from the file name. All names are blanked first so that
    /// stale names of items not yet renamed do not block new ones. Refresh waits until every name
    /// is set.
    /// </summary>
    private void ChangeAllNames(bool useOCR)
    {
        foreach (var item in items)
        {
            item.SetName(string.Empty);
        }
        foreach (var item in items)
        {
            var preview = item.desc.previewDescs[item.pageIndx];

            var ocr = useOCR ? preview.sheetNameOCR : string.Empty;
            var fileName = Path.GetFileName(item.filePath);

            var name = GetDocName(ocr, fileName, item.pageIndx, item.desc.pagesCount);

            item.SetName(GetUniqueNameBetweenAllOther(name, item));
        }

        foreach (var item in items)
        {
            item.Refresh();
        }
    }

    /// <summary>
    /// Returns the OCR text when there is any. Otherwise it returns the file name, adding a
    /// one-based page number padded with zeros to the digit count of pagesCount when there is more
    /// than one page. Example: pagesCount 12, page index 2: the loop ends at countToDecimal 2 with
    /// format "00", giving "plan.pdf 03".
    /// </summary>
    private string GetDocName(string ocr, string fileName, int pageIndex, int pagesCount)
    {
        if (string.IsNullOrEmpty(ocr))
        {
            if (pagesCount == 1)
                return fileName;

            var countToDecimal = 1;
            var format = "0";

            while (Mathf.Pow(10, countToDecimal) <= pagesCount)
            {
                countToDecimal++;
                format += "0";
            }

            return string.Format("{0} {1:" + format + "}", fileName, pageIndex + 1);
        }
        return ocr;
    }
    
    /// <summary>
    /// Marks only this row as selected, switches to preview layout and shows the new page with its
    /// current rotation.
    /// </summary>
    private void Item_OnNewPreviewClicked(SheetImportElementModel model)
    {
        ClearSelectionOnItems();

        model.selectedNew = true;
        model.Refresh();

        ToggleLayout(true);
        listBuilder.FocusOnElement(model);

        preview.SetSheet(model.filePath, model.pageIndx, model.rotation);
    }

    /// <summary>
    /// Needs doc2Replace to be set, since its UUID is read directly to show the linked existing
    /// sheet.
    /// </summary>
    private void Item_OnOldPreviewClicked(SheetImportElementModel model)
    {
        ClearSelectionOnItems();

        model.selectedOld = true;

        model.Refresh();

        ToggleLayout(true);
        listBuilder.FocusOnElement(model);

        preview.SetSheet(model.doc2Replace.UUID, Vector2.zero);
    }

    /// <summary>
    /// Finishes any open edit first, then turns the page a quarter turn; rotation 3 wraps to 0.
    /// </summary>
    private void Item_OnRotateClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();
        ChangeDocumentRotation(model, (model.rotation + 1) % 4);
    }

    /// <summary>
    /// Sets the rotation at once and shows a loading state until AsyncGetSheetPreview calls back.
    /// The callback reloads both images into the cache, points the model at them, and refreshes the
    /// preview only if it still shows this page. An unchanged rotation is logged and ignored.
    /// </summary>
    private void ChangeDocumentRotation(SheetImportElementModel model, int rotation)
    {
        if (model.rotation == rotation)
        {
            Debug.LogError("same rotation");
            return;
        }

        model.rotation = rotation;
        model.isLoadingRotatedImg = true;
        model.Refresh();

        Action<VectorDocumentSheetPreviewDesc> res = desc =>
        {
            var pth = desc.thumbPath;
            var imageBytes = File.ReadAllBytes(pth);
            TextureCache.Remove(pth);
            TextureCache.Add(pth, imageBytes, FilterMode.Point, true);

            var pth2 = desc.previewOCRpath;
            var imageBytes2 = File.ReadAllBytes(pth2);
            TextureCache.Remove(pth2);
            TextureCache.Add(pth2, imageBytes2, FilterMode.Point, true);

            model.thumbPath = desc.thumbPath;
            model.thumbPathOCR = desc.previewOCRpath;
            model.isLoadingRotatedImg = false;
            model.Refresh();

            // The user may have opened another page while the rotated image was being made.
            if (this.preview.IsItTheCurrentSheet(model.filePath, model.pageIndx))
            {
                this.preview.SetSheet(model.filePath, model.pageIndx, model.rotation);
            }
        };

        VectorDocumentProcessor.Instance.AsyncGetSheetPreview(model.filePath, model.pageIndx, model.rotation, res);
    }

    private void Preview_OnClose()
    {
        ClearSelectionOnItems();
        ToggleLayout(false);
        preview.Clear();
    }

    private void ClearSelectionOnItems()
    {
        foreach (var item in items)
        {
            if (item.selectedNew || item.selectedOld)
            {
                item.selectedNew = false;
                item.selectedOld = false;
                item.Refresh();
            }
        }
    }

    /// <summary>
    /// Reads the list's bottom scroll offset before the layout changes and puts it back when
    /// returning to list mode, so the list keeps its place. In preview mode previewSpace takes the
    /// container height minus ListPreviewModeHeight, e.g. 1000 - 309 = 691.
    /// </summary>
    private void ToggleLayout(bool previewMode)
    {
        var scrollOffset = listBuilder.GetBottomOffset();

        preview.Visible = previewMode;
        topBar.SetActive(!previewMode);
        previewSpace.minHeight = previewMode ? verticalLayoutContainer.rect.height - ListPreviewModeHeight : 0;

        listBuilder.SetDirty();

        if (!previewMode)
        {
            listBuilder.SetBottomOffset(scrollOffset);
        }
    }

    /// <summary>
    /// Excluded items drop out of every uniqueness check, so other items may take their names.
    /// </summary>
    private void Item_OnExcludeClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();

        model.ToggleActive(false);

        model.Refresh();
    }

    /// <summary>
    /// Another item may have taken this name while the item was excluded, so it is made unique
    /// again.
    /// </summary>
    private void Item_OnIncludeClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();

        model.ToggleActive(true);
        model.SetName(GetUniqueNameBetweenAllOther(model.sheetName, model));

        model.Refresh();
    }

    /// <summary>
    /// Only one row edits at a time, so any other open edit is committed first.
    /// </summary>
    private void Item_OnEdit(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();

        model.StartEdit(model.sheetName, model.description);
        model.Refresh();
    }

    /// <summary>
    /// Commits every open edit, with the typed name made unique; called before most item actions so
    /// pending typed text is kept.
    /// </summary>
    private void ApplyChangesOfEditingItem()
    {
        foreach (var item in items)
        {
            if (item.isEditing)
            {
                item.SetName(GetUniqueNameBetweenAllOther(item.editingName, item));
                item.SetDescription(item.editingDescription);
                item.FinishEdit();
                item.Refresh();
            }
        }
    }

    /// <summary>
    /// An empty name keeps the current name and saves only the description. Any other name goes
    /// through TrySetNameAndAskIfConnected, and the description is saved only when that finishes,
    /// which may wait on a confirmation dialog.
    /// </summary>
    private void Item_OnEditConfirm(SheetImportElementModel model, string newName, string newDesc)
    {
        Action onDone = () =>
        {
            model.SetDescription(newDesc);
            model.FinishEdit();
            model.Refresh();
        };

        if (String.IsNullOrEmpty(newName))
        {
            onDone();
        }
        else
        {
            TrySetNameAndAskIfConnected(newName, model, onDone);
        }
    }

    private void Item_OnEditCancel(SheetImportElementModel model)
    {
        model.FinishEdit();
        model.Refresh();
    }

    /// <summary>
    /// Opens the selection panel over all project sheets, preselecting the sheet this item links,
    /// or the first one when it has no link or its sheet is gone. With no sheets nothing opens.
    /// </summary>
    private void Item_OnConnectClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();

        //get all sheets
        var sheets = SheetsHelper.GetSheets();

        if (!sheets.Any())
        {
            return;
        }

        var models = sheets.ConvertAll<IGotName>(s => new SheetFilterWarapper(s));

        //select sheet to link
        var first = models[0];

        //selecting sheet
        if (model.doc2Replace != null)
        {
            first = models.Find(t => (t as SheetFilterWarapper).sheet.UUID == model.doc2Replace.UUID);
        }

        //failed to find a sheet, select any, but name should be unique for this item
        if (first == null)
        {
            first = models[0];
        }

        Action<IGotName> onSelect = n =>
        {
            var selectedSheet = (n as SheetFilterWarapper).sheet;

            TryLinkSheet(model, selectedSheet);
        };

        selectDocumentPanel.Refresh(models, first, onSelect);
        selectDocumentPanel.Visible = true;
    }

    /// <summary>
    /// Keeps each sheet linked by at most one item. If another item already links the chosen sheet,
    /// the user is asked: yes moves the link from that item, which becomes unlinked, to this one;
    /// no keeps the links and only makes this item's name unique. onFinish runs after the outcome.
    /// </summary>
    private void TryLinkSheet(SheetImportElementModel model, Sheet selectedSheet, Action onFinish = null)
    {
        if (onFinish == null)
            onFinish = () => { };

        //find item of sheet we want to connect
        var alreadyLinkedItem = items.Find(t => t.doc2Replace != null && t.doc2Replace.UUID == selectedSheet.UUID);

        if (alreadyLinkedItem == model)
        {
            //performing reconnect - do nothing
            onFinish();
            return;
        }

        if (alreadyLinkedItem != null)
        {
            Func<bool, bool> res = reconnect =>
            {
                if (reconnect)
                {
                    ChangeDocumentAndUpdateName(alreadyLinkedItem, null);
                    ChangeDocumentAndUpdateName(model, selectedSheet);
                }
                else
                {
                    model.SetName(GetUniqueNameBetweenAllOther(model.sheetName, model));
                }

                onFinish();
                return true; //must return true to hide dialog
            };

            var text = string.Format(UserText.importSheetAlreadyConnected, selectedSheet.Name(), alreadyLinkedItem.sheetName);
            Trace.Confirmation(text, UserText.Yes, UserText.No, res);
        }
        else
        {
            ChangeDocumentAndUpdateName(model, selectedSheet);
            onFinish();
        }
    }

    private void Item_OnDisconnectClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();

        //need apply description of the other item
        ChangeDocumentAndUpdateName(model, null);
    }

    /// <summary>
    /// Sets or clears the link, takes the linked sheet's description or an empty one, and renames
    /// the item from name, or from its current name, made unique. If the link changed while the old
    /// sheet was being previewed, the preview closes. A linked sheet with a different rotation
    /// starts an async re-render to match it.
    /// </summary>
    private void ChangeDocumentAndUpdateName(SheetImportElementModel model, Sheet sheet, string name = null)
    {
        // Taken before SetDoc2Replace so it compares against the previous link.
        var shouldClose = model.doc2Replace != sheet && model.selectedOld;

        model.SetDoc2Replace(sheet);
        model.description = sheet != null ? sheet.GetDescription(): string.Empty;

        var nm = name ==null?model.sheetName:name;
        model.SetName(GetUniqueNameBetweenAllOther(nm, model));

        if (shouldClose)
        {
            //disconnect item was selected - stop preview
            Preview_OnClose();
        }

        //rotate if rotations are not compatible
        if (sheet != null && model.rotation != sheet.Rotation)
        {
            ChangeDocumentRotation(model, sheet.Rotation);
        }

        model.Refresh();
    }

    /// <summary>
    /// Commits open edits, then handles each included item. An unlinked item is added as a new PDF
    /// sheet at path plus its name. A linked item updates that sheet's PDF, renames it by replacing
    /// its last path segment, and saves it. With no loaded project nothing is saved, but the
    /// gallery still opens at path.
    /// </summary>
    private void HandleDone()
    {
        Statistics.AddStat(StatActionType.IMPORT_SHEETS, null);
        ApplyChangesOfEditingItem();

        var prj = ProjectOpener.LoadedProjectS;

        if (prj != null)
        {
            foreach (var item in items)
            {
                if (!item.isExcluded)
                {
                    if (item.doc2Replace == null)
                    {
                        // Copied so the shared path list is not extended.
                        var addPath = new List<string>(path);
                        addPath.Add(item.sheetName);

                        var ss = prj.Prj4_AddSheetPDF(addPath, item.thumbPath, item.filePath, item.pageIndx, "todo_ocr", item.rotation);
                        ss.SetDescription(item.description);
                        ss.SaveChanges();
                    }
                    else
                    {
                        var sh = item.doc2Replace;
                        sh.UpdatePDF(item.thumbPath, item.filePath, item.pageIndx, "todo_ocr", item.rotation);
                        sh.path[sh.path.Count - 1] = item.sheetName;
                        sh.SetDescription(item.description);
                        sh.SaveChanges();
                    }
                }
            }
        }

        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
        Singleton<DocumentsGallery>.Instance.OpenPath(path);
    }

    private void HandleCancel()
    {
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
    }

    private void HandleCurrentStateChanged(ScreensEnum from, ScreensEnum to)
    {
        // Message and modal boxes open on top of this screen, so they leave visibility and items
        // as they are.
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
        {
            return;
        }
        
        var fromForm = Visible;
        Visible = (to == ScreensEnum.SHEETS_IMPORT_SCREEN);

        //set models list to an empty state.........................................
        if (fromForm != Visible && !Visible)
        {
            Clear();
        }
    }

    /// <summary>
    /// Releases each model, evicts both of its thumbnails from the cache and deletes their files.
    /// This must happen before items.Clear, which drops the models that hold those paths.
    /// </summary>
    private void Clear()
    {
        foreach (var item in items)
        {
            //remove texture from cache
            item.Release();

            TextureCache.Remove(item.thumbPath);
            TextureCache.Remove(item.thumbPathOCR);

            if (File.Exists(item.thumbPath))
                File.Delete(item.thumbPath);

            if (File.Exists(item.thumbPathOCR))
                File.Delete(item.thumbPathOCR);
        }

        items.Clear();
        preview.Clear();
    }
}
