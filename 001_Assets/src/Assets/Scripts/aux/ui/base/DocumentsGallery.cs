/*
 * Runs the documents gallery screen: it keeps a folder tree of the project's sheets under a root
 * folder and hands that tree to listBuilder for display, while rightPanel shows the current
 * selection. Project and revision events either rebuild the tree through Refresh or patch single
 * nodes through HandleChangedDocuments, and filter changes mark nodes as filtered. The toolbar
 * switches between a default mode, a multi-select mode and a folders-only move-to mode, and each
 * switch resets per-node flags across the whole tree. Import and export run as float-yielding
 * enumerators driven by the progress screen. Right-panel and notification refreshes are deferred
 * to Update through a dirty flag and a countdown.
 */
using ui5;
using System.Collections.Generic;
using System;
using UnityEngine;
using static vib.Project;
using aux;
using UnityEngine.UI;
using System.IO;
using System.Linq;
using UnityEngine.Events;

public partial class DocumentsGallery : Screen5
{
	/// <summary>
	/// Toolbar indices for toolbarsGroup; every mode check compares toolbarsGroup.GetSelected()
	/// with these, so they decide which buttons are enabled and which cancel handlers act.
	/// </summary>
	private const int DEFAULT_TOOLBAR = 0;
	private const int SELECT_MODE_TOOLBAR = 1;
	private const int MOVE_TO_TOOLBAR = 2;

	[SerializeField]
	private Canvas canvas;
	[SerializeField]
	private MyRadioGroup toolbarsGroup;
	[SerializeField]
	private GameObject selectFolderToolbar;
	[SerializeField]
	private Button renameBtn;
	[SerializeField]
	private Button selectModeBtn;
	[SerializeField]
	private Button cancelSelectModeBtn;
	[SerializeField]
	private Button importSheets;
	[SerializeField]
	private Button createNewFolderBtn;
	[SerializeField]
	private Button deleteBtn;
	[SerializeField]
	private Button exportBtn;
    [SerializeField]
    private Button moveToBtn;
    [SerializeField]
    private Button moveToCancelBtn;
    [SerializeField]
    private Button moveToApplyBtn;
	[SerializeField]
	private DocumentsRightPanel rightPanel;
	[SerializeField]
	private DocumentsListBuilder listBuilder;
	[SerializeField]
	private SheetFilters2 oldSheetFilters;
	[SerializeField]
	private ButtonToggle5 toggleFiltersBtn;
	[SerializeField]
	private SpriteToggle5 filterIconToggle;

	[SerializeField]
	private ButtonToggle5 togglePreviewBtn;
	[SerializeField]
	private ArrowsHotkey arrowsHotkeys;
	public SimpleFilterViewImpl5 filterInput;

    /// <summary>
    /// Backing field for operationsEnabled; assign through the property so that the buttons and the
    /// right panel's editability are refreshed with it.
    /// </summary>
    private bool _operationsEnabled = true;
    /// <summary>
    /// The filter is not serialized by Unity, so the instance created by this initializer is the
    /// one Awake wires to the search input and sheet filters.
    /// </summary>
    [System.NonSerialized]
    public FilterImpl<DocumentNode> filter = new FilterImpl<DocumentNode>();

	/// <summary>
	/// Root folder created in Awake. A node belongs to the gallery only if its parent chain ends
	/// here, which is the test CheckIfSelectedElementRemoved uses.
	/// </summary>
	private DocumentFolder tree;
	/// <summary>
	/// The single highlighted node that drives the right panel, rename and move-to apply; it is
	/// separate from the per-node multi-select flags.
	/// </summary>
	private DocumentNode selectedElement;

	/// <summary>
	/// Set by many handlers and consumed once per frame in Update, so a burst of changes causes one
	/// right-panel refresh.
	/// </summary>
	private bool rightPanelIsDirty;
	private bool updateNotifications;
	/// <summary>
	/// Debounce period in seconds: each UpdateNotifications call restarts the countdown, and Update
	/// applies notifications once a full period passes with no new request.
	/// </summary>
	private float updateNotifTime = 1;
	private float updateNotifTimeLeft = 1;

	/// <summary>
	/// Set in OnDestroy so that HandleClosedDocuments, still subscribed to the RevisionControl
	/// singleton, ignores events that arrive after this object is gone.
	/// </summary>
	private bool destroyed;

	/// <summary>
	/// Cancellation flag for ExportGroupImpl: reset when an export starts, set by ErrornHandler on
	/// Cancel, and polled between sheets and by the PDF renderer.
	/// </summary>
	private bool breakExport;

	protected override void Awake()
	{
		base.Awake();

		// The root has no parent and takes the localized "All" label; OnLanguageWasChanged renames
		// it, and CanRename refuses it.
		tree  = CreateFolder(UserText.All, null);
		tree.isOpen = true;

		listBuilder.LinkList(tree);
		listBuilder.IsActive = true;

		if (filter != null)
		{
			// Both the text search and the sheet filter panel are connected as requests, so
			// DoFilter's PassFilter call weighs both of them.
			filter.OnFilterChanged += HandleOnFilterChanged;
			filter.ConnectRequest(new ItemSearchRequest(filterInput));
			filter.ConnectRequest(oldSheetFilters);
		}

		// An unloading project empties the selection and the tree, except when the application is
		// quitting.
		Singleton<ProjectOpener>.Instance.BeforeUnload += (prj,isquit) => 
		{ 
			if (isquit) return;

			Clear(); 
		};

		// Arrow hotkeys step the selection only while CanUseHotkeys allows it.
		arrowsHotkeys.Init(HandleArrow, CanUseHotkeys);

		importSheets.onClick.AddListener(ImportSheets);
		createNewFolderBtn.onClick.AddListener(CreateNewFolder);
		selectModeBtn.onClick.AddListener(OpenSelectMode);
		cancelSelectModeBtn.onClick.AddListener(CancelSelectMode);
		moveToBtn.onClick.AddListener(OpenMoveToMode);
		moveToCancelBtn.onClick.AddListener(CancelMoveToMode);
		moveToApplyBtn.onClick.AddListener(ApplyMoveTo);
		deleteBtn.onClick.AddListener(DeleteSelected);
		renameBtn.onClick.AddListener(RenameSelected);
		exportBtn.onClick.AddListener(ExportGroup);

		toggleFiltersBtn.clickCallback += ToggleFilters;
		togglePreviewBtn.clickCallback += TogglePreview;
		rightPanel.OnShowRevisions += RightPanel_OnShowRevisions;
		rightPanel.OnPreviewDoubleClick += RightPanel_OnPreviewDoubleClick;
        Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += OnLanguageWasChanged;

		// Initial layout has the filters hidden and the preview shown; each call also recomputes
		// the list width.
		ToggleFilters(false);
		TogglePreview(true);

		// Added and removed documents trigger a full Refresh, changed documents patch the matching
		// nodes, and closed documents empty the tree.
		Singleton<RevisionControl>.Instance.Prj4_AddedDocuments += HandleAddedDocuments;
		Singleton<RevisionControl>.Instance.Prj4_RemovedDocuments += HandleRemovedDocuments;
		Singleton<RevisionControl>.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;
		Singleton<RevisionControl>.Instance.Prj4_ClosedDocuments += HandleClosedDocuments;
		// Permission and project changes recompute operationsEnabled, which in turn refreshes
		// every button.
		Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshAccess;
		Singleton<Markers2>.Instance.OnLoadedProjectChanged += p => RefreshAccess();
		Singleton<Markers2>.Instance.OnNotifiactionsChanged += UpdateMarkersNotifications;
	}

	/// <summary>
	/// Hotkeys are blocked while hidden, in multi-select mode, or when an input field was focused
	/// in the last two frames, so typing in the search box does not move the selection.
	/// </summary>
	private bool CanUseHotkeys()
	{
		return Visible && !tree.isMultiSelectMode && !UIHelper.IsSomeInputFieldFocusedLastTwoFrames;
	}

	public DocumentFile FindNextFile(vib.Project.Document doc)
	{
		return tree == null ? null : tree.FindNextFile(doc);
	}

	public DocumentFile FindPreviousFile(vib.Project.Document doc)
	{
		return tree == null ? null : tree.FindPreviousFile(doc);
	}

	private void HandleArrow(bool down)
	{
		if (down)	
			HandleArrowDown();
		else
			HandleArrowUp();
	}

	private void HandleArrowUp()
	{
		if (listBuilder == null)
			return;

		DocumentNode newNode = FindNextElem(selectedElement, next: false);
		if (newNode != null)
			SelectElementAndScrollTo(newNode);
	}

	private void HandleArrowDown()
	{
		if (tree == null)
			return;
		
		DocumentNode newNode = FindNextElem(selectedElement, next: true);
		if (newNode != null)
			SelectElementAndScrollTo(newNode);
	}

	/// <summary>
	/// Steps through the visible list to the next or previous node for which
	/// IsSuitable(includingFolders: false) holds. Example: list [Folder F, File a, File b] with doc
	/// = F and next = true searches from index 1 and returns a; with doc = a and next = false it
	/// searches backwards from index 0, and returns F only if F passes that test.
	/// </summary>
	public DocumentNode FindNextElem(DocumentNode doc, bool next)
	{
		List<DocumentNode> list = listBuilder.GetFullVisibleList();
		int doci = list.FindIndex(d => d == doc);

		if (doci >= 0)
		{
			int newi = -1;
			if (next)
			{
				// The scan starts one past the current node, and the bounds check keeps FindIndex
				// from getting an out-of-range start when doc is last.
				doci++;
				if (doci < list.Count)
					newi = list.FindIndex(doci, node => node.IsSuitable(includingFolders: false));
			}
			else
			{
				doci--;
				if (doci >= 0)
					newi = list.FindLastIndex(doci, node => node.IsSuitable(includingFolders: false));
			}

			if (newi >= 0)
				return list[newi];
		}
		else
		{
			// If the current node is not in the visible list (for example nothing is selected),
			// the first or last visible node is returned without the IsSuitable check, so it may
			// be a folder; an empty list gives null.
			if (list.Count > 0)
				return next ? list[0] : list[list.Count - 1];
		}


		return null;
	}

	private void OnDestroy()
	{
		destroyed = true;
	}

	private void HandleClosedDocuments(List<IDocument> docs)
	{
        if (destroyed)
			return;

		Clear();
	}

	/// <summary>
	/// Deselecting first means selectedElement never points at a node that was dropped from the
	/// tree.
	/// </summary>
	private void Clear() 
	{
		Select(null);
		tree.Clear();
	}

	/// <summary>
	/// The count is ignored; notifications are scheduled only while the gallery is visible, and
	/// Refresh schedules them again when the gallery is shown.
	/// </summary>
	private void UpdateMarkersNotifications(int cnt)
	{
		if (Visible)
			UpdateNotifications();
	}

	private void UpdateNotifications()
	{
		updateNotifications = true;
		updateNotifTimeLeft = updateNotifTime;
	}

    private void RefreshAccess()
    {
        operationsEnabled = IsOperationsEnabled();
    }

    /// <summary>
    /// Checks in order: no loaded project gives false, all change operations disabled gives false,
    /// a local project gives true, and any other project needs its project info with Full or Editor
    /// access.
    /// </summary>
    private bool IsOperationsEnabled() 
    {
        ProjectOpener opener = Singleton<ProjectOpener>.Instance;

        if (opener.LoadedProject == null)
            return false;

        if (opener.AllChangeOperationsDisabled()) 
            return false;

        if (opener.LoadedProject.IsLocal)
            return true;

        amazon.lib.BelbevikProjectInfo proj_info = opener.BelbevikProjectInfo;
        if (proj_info == null)
            return false;

        return proj_info.accessLevel == amazon.lib.ProjectAccess.Full
            || proj_info.accessLevel == amazon.lib.ProjectAccess.Editor;
    }

    /// <summary>
    /// The setter always runs RefreshButtons, even when the value does not change.
    /// </summary>
    private bool operationsEnabled 
    {
        get { return _operationsEnabled; }
        set
        {
            _operationsEnabled = value;
            RefreshButtons();
        }
    }

    /// <summary>
    /// Interactability follows both the permission flag and the active toolbar; import is only
    /// possible in the default toolbar.
    /// </summary>
    private void RefreshButtons()
    {
        int currentToolbar = toolbarsGroup.GetSelected();
        importSheets.interactable = operationsEnabled && currentToolbar == DEFAULT_TOOLBAR;
        // && binds tighter than ||, so in the move-to toolbar this button is interactable even
        // when operationsEnabled is false.
        createNewFolderBtn.interactable = operationsEnabled && currentToolbar == DEFAULT_TOOLBAR || currentToolbar == MOVE_TO_TOOLBAR;
        deleteBtn.interactable = operationsEnabled;
        moveToBtn.interactable = operationsEnabled;
        RefreshApplyMoveBtnInteractable();
        RefreshRenameButtonAccessablility();
        rightPanel.ToggleEditable(operationsEnabled);
    }

    private void RefreshRenameButtonAccessablility()
    {
        renameBtn.interactable = operationsEnabled && CanRename(selectedElement);
    }

    private void RefreshApplyMoveBtnInteractable()
    {
        // Applying a move needs a selected node that was not flagged as an invalid destination
        // when move-to mode opened.
        moveToApplyBtn.interactable = operationsEnabled && selectedElement != null && !selectedElement.isDisabledAsMoveToDestinaton;
    }

	private void RightPanel_OnShowRevisions(Document doc)
	{
		if (doc == null)
			return;

		// Non-Sheet documents reach Show as null through the as cast.
		Singleton<DocumentRevisions>.Instance.Show(doc as Sheet);
	}

	private void RightPanel_OnPreviewDoubleClick(Document doc)
	{
		if (doc == null)
			return;

		Singleton<SheetFullViewScreen>.Instance.OpenFullViewAndSetSheet(doc.UUID);
	}


	private void ImportSheets()
	{
		if (Singleton<ProjectOpener>.Instance.AllChangeOperationsDisabled())
			return;

		Singleton<AttachPictureWindow>.Instance.BeginInvoke(
			(result, lst) => AddSheets(result, lst), AttachPictureWindow.FilterMode.PDF, break_on_fail: true);
	}

	/// <summary>
	/// Sheets are imported by first reading descriptions of the chosen PDFs on the progress screen,
	/// then opening the SheetsImport screen with the folder path of the current selection. If the
	/// read fails, the app returns to the gallery screen.
	/// </summary>
	private void AddSheets(bool result, List<string> filePaths)
	{
		if (!result || filePaths == null || !filePaths.Any())
			return;

		Action<VectorDocumentDescResult> onFinish = (VectorDocumentDescResult docResult) =>
		{
			if (docResult.success)
			{
				DocumentFolder folder = SelectedElementFolder();
				List<string> path = folder.GetPath();

				Singleton<SheetsImport>.Instance.Show(path, docResult.docsDesc, filePaths);
			}
			else
				Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN;
		};
		// Both lambdas capture this local: errorHandler sets it to 1 on Cancel and the processor
		// polls breakProccess to notice the cancellation.
		int breakProcess = 0;
		Func<int> breakProccess = () =>
		{
			return breakProcess;
		};
			
		IEnumerable<float> process = VectorDocumentProcessor.Instance.AsyncGetDocumentListDescriptions(
			filePaths, onFinish, breakProccess);
		ui.screens.ProgressScreen.OperationName = "proccessing";
		ui.screens.ProgressScreen.Information = string.Empty;

		Action runAfter = () =>
		{
		};


		// The handler always returns false and only records a cancellation; any other decision
		// leaves the processing running.
		Func<MessageBoxWindow.UserDecisionEnum, bool> errorHandler = res =>
		{
			if (res == MessageBoxWindow.UserDecisionEnum.Cancel)
			{
				Debug.LogWarning("breakProcess");
				breakProcess = 1;
			}
			return false;
		};
			
		ui.screens.ProgressScreen.Run(process, errorHandler, runAfter);
	}

    /// <summary>
    /// After a language change the root is renamed, filtered again because its name is part of the
    /// text search, and redrawn.
    /// </summary>
    private void OnLanguageWasChanged()
    {
        tree.SetName(UserText.All);
        DoFilter(tree);
        tree.RefreshViews();
    }

	private void Update()
	{
		if (!Visible)
			return;

		// Keyboard shortcuts act only on a visible, unfiltered selection: Right opens a closed
		// folder, Left closes an open one, and Enter or keypad Enter opens a file in full view.
		if (CanUseHotkeys() && Input.anyKeyDown && selectedElement != null && !selectedElement.isFiltered)
		{
			if (selectedElement.isFolder)
			{
				if (Input.GetKeyDown(KeyCode.RightArrow) && !selectedElement.isOpen)
					OnOpenCloseFolderClick(selectedElement as DocumentFolder);
				else if (Input.GetKeyDown(KeyCode.LeftArrow) && selectedElement.isOpen)
					OnOpenCloseFolderClick(selectedElement as DocumentFolder);
			}

			if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
			{
				if (selectedElement.isFile)
					OnOpenClick(selectedElement as DocumentFile);
			}
		}

		if (updateNotifications)
		{
			// Debounced notification refresh: for example, three calls within half a second keep
			// resetting the timer to 1, so the tree refresh runs once, about one second after the
			// last call.
			updateNotifTimeLeft -= Time.deltaTime;

			if (updateNotifTimeLeft < 0)
			{
				updateNotifTimeLeft = updateNotifTime;
				updateNotifications = false;

				tree.UpdateNotifications();
				tree.RunAction(t => t.RefreshViews());
			}
		}

		// The flag is cleared before the refresh so that anything setting it again during
		// RefreshRightPanel gets its own refresh next frame.
		if (rightPanelIsDirty)
		{
			rightPanelIsDirty = false;
			RefreshRightPanel();
		}

	}

	private void ToggleFilters()
	{
		ToggleFilters(!oldSheetFilters.Visible);
	}

	private void TogglePreview()
	{
		TogglePreview(!rightPanel.Visible);
	}

	private void ToggleFilters(bool visible)
	{
		oldSheetFilters.Visible = visible;
		toggleFiltersBtn.SetState(oldSheetFilters.Visible);
		RefreshListWidth();
	}

	private void TogglePreview(bool visible)
	{
		rightPanel.Visible = visible;
		togglePreviewBtn.SetState(rightPanel.Visible);
		RefreshListWidth();
		rightPanelIsDirty = true;
	}

	private void RefreshListWidth()
	{
		// The list width is the screen width minus 256 for each visible side panel; for example, a
		// 1920-pixel screen with both panels visible gives 1408.
		float newWidth = Screen.width;
		if (oldSheetFilters.Visible)
			newWidth -= 256f;
		if (rightPanel.Visible)
			newWidth -= 256f;
		
		listBuilder.ManualRefreshWidth(newWidth);
		listBuilder.SetDirty();
	}

    protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
	{
		// Message and modal boxes overlay the gallery, so switching to them must not minimize it
		// or cancel its modes.
		if (to == application.logic.ScreensEnum.MEASSAGE_BOX ||
			to == application.logic.ScreensEnum.MODAL_BOX)
			return;

		bool minimizedInPrevState = Minimized;
		// The gallery is minimized for any screen except its own, and only a change in that state
		// has effects.
		Minimized = to != application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN;
		if (minimizedInPrevState != Minimized)
		{
			if (Minimized)
			{
				// The order matters: CancelMoveToMode falls back to the select toolbar, and
				// CancelSelectMode then returns it to the default toolbar, so hiding always ends
				// in default mode.
				CancelMoveToMode();
				CancelSelectMode();
			}
			else
			{
				SheetFullViewScreen.lastSheetUUID = string.Empty;
				Refresh();
			}
		}
	}

	/// <summary>
	/// Opens the root and then each folder named by consecutive path entries; the walk stops at the
	/// first name with no matching child folder, leaving the folders opened so far open.
	/// </summary>
	public void OpenPath(List<string> path)
	{
		if (path == null)
			return;
		
		DocumentFolder node = tree;
		tree.isOpen = true;

		int i = 0;
		while (node != null && i < path.Count)
		{
			node = node.children.Find(c => c.isFolder && c.name == path[i]) as DocumentFolder;
			if (node != null)
				node.isOpen = true;
			i++;
		}
	}

	private void DoFilter(DocumentNode node)
	{
		// isFiltered is true when the combined filter rejects the node.
		node.isFiltered = !filter.PassFilter(node);
	}

	private void SetNotFiltered(DocumentNode node)
	{
		node.isFiltered = false;
	}

	/// <summary>
	/// Each changed document updates only its matching file node in place. A selected node marks
	/// the right panel dirty, and the list is redrawn once after the loop.
	/// </summary>
	private void HandleChangedDocuments(List<DocumentChange> docChanges)
	{
		if (docChanges == null)
			return;
		for (int i = 0; i < docChanges.Count; i ++)
		{
			var dc = docChanges[i];

			var d = dc.doc as Document;
			if (d == null)
				continue;

			var file = tree.Find(d);
			if (file != null)
			{
				file.UpdateOnFileChanged();
				DoFilter(file);
				file.RefreshViews();

				if (file == selectedElement)
					rightPanelIsDirty = true;
			}
		}
		listBuilder.SetDirty();
	}


	private void HandleAddedDocuments(List<IDocument> obj)
	{
		if (obj == null)
			return;
		Refresh();
	}

	private void HandleRemovedDocuments(List<IDocument> obj)
	{
		if (obj == null)
			return;
		Refresh();
	}

	/// <summary>
	/// Rebuilds the tree from the current sheet list by mark and sweep. Every sheet whose node is
	/// still at its path is marked together with its ancestors, unmarked nodes are deleted, and
	/// sheets without a matching node are added again, so moved or renamed sheets are recreated at
	/// their new path.
	/// </summary>
	private void Refresh()
	{
		Debug.LogWarning("doc gallery Refresh");
		rightPanelIsDirty = true;
		
		List<Sheet> sheets = SheetsHelper.GetSheets();
		List<Sheet> missingSheets = new List<Sheet>();

		// All marks are cleared, and the root is marked so the sweep never deletes it.
		tree.RunAction(t => t.inPlace = false);
		tree.inPlace = true;

		foreach (Sheet sheet in sheets)
		{
			int pathi = 0;

			List<string> path = sheet.path;

			DocumentNode node = tree;

			// The walk matches children by name one path entry at a time. Example: path ["Plans",
			// "A-101"] finds child Plans of the root and then A-101 under it; a missing name
			// leaves node null.
			for (; pathi < path.Count && node != null; pathi++)
			{
				string name = path[pathi];
				node = node.children.Find(n => n.name == name);
			}


			DocumentNode nodeLast = node;
			DocumentFile existng = nodeLast != null && nodeLast.isFile ? nodeLast as DocumentFile : null;

			// A sheet counts as in place only if the whole path was consumed, the last node is a
			// file and its UUID matches; a same-named file for another sheet sends this sheet to
			// missingSheets.
			if (pathi == path.Count && existng != null && existng.document.UUID == sheet.UUID)
			{
				// A description change on an otherwise unchanged node is refreshed in place
				// instead of recreating the node.
				if (DocumentHelper.GetDescription(existng.document) != DocumentHelper.GetDescription(sheet))
				{
					existng.UpdateOnFileChanged();
					existng.RefreshViews();
				}

				while (nodeLast != null)
				{
					nodeLast.inPlace = true;
					nodeLast = nodeLast.parent;
				}

				continue;
			}
			else
			{
				missingSheets.Add(sheet);
			}
		}

		tree.DeleteBy(n => !n.inPlace, permanently: true);

		foreach (Sheet missing in missingSheets)
		{
			AddDocument(missing);
		}

		// Marks are reset to true for every node, including the ones just added, so the next
		// Refresh starts from a uniform state.
		tree.RunAction(t => t.inPlace = true);

		CheckIfSelectedElementRemoved();

		// Newly added nodes join multi-select unselected, so the parent selection flags are
		// recalculated.
		if (tree.isMultiSelectMode)
			tree.UpdateSelectedInChildren();

		tree.RunAction(DoFilter);
		UpdateNotifications();
		listBuilder.SetDirty();
		Singleton<SheetFullViewScreen>.Instance.RefreshNextPrevState();
	}

	/// <summary>
	/// A deleted node keeps its detached parent chain; if that chain does not end at the current
	/// root, the selection is dropped.
	/// </summary>
	private void CheckIfSelectedElementRemoved()
	{
		if (selectedElement != null)
		{
			DocumentNode n = selectedElement;

			while (n.parent != null)
			{
				n = n.parent;
			}

			if (n != tree)
				Select(null);
		}
	}

	/// <summary>
	/// Only the first Count - 1 path entries are treated as folder names, and missing folders are
	/// created along the way; the last entry is the sheet itself. A sheet already in the tree is
	/// skipped.
	/// </summary>
	private void AddDocument(Sheet doc)
	{
		DocumentFile existing = tree.Find(doc);
		if (existing != null)
			return;

		DocumentFolder current = tree;
		for (int i = 0; i < doc.path.Count - 1; i ++)
		{
			string folderName = doc.path[i];
			DocumentFolder nextFolder = current.children.Find(ch => ch.isFolder && ch.name == folderName) as DocumentFolder;
			if (nextFolder == null)
				nextFolder = CreateFolder(folderName, current);
			current = nextFolder;
		}

		CreateFile(doc, current);
		listBuilder.SetDirty();
	}

	/// <summary>
	/// Builds a folder node with its click, double-click, open/close and rename handlers, and
	/// attaches it to parent when one is given.
	/// </summary>
	private DocumentFolder CreateFolder(string name, DocumentFolder parent)
	{
		DocumentFolder folder = new DocumentFolder(name);

		SubscribeFor(folder);
        folder.OnOpenClick += () => OnOpenClick(folder);
        folder.OnDoubleClick += () =>
        {
            // In folders-only mode a double-click applies the pending move when allowed; otherwise
            // it opens or closes the folder.
            if (listBuilder.isFoldersOnlyMode)
            {
                if (moveToApplyBtn.interactable && selectedElement != null && selectedElement.isFolder)
                    ApplyMoveTo();
            }
            else
                OnOpenCloseFolderClick(folder);
        };
		folder.OnOpenCloseFolder += () => OnOpenCloseFolderClick(folder);
		folder.OnRenameFinished += s => OnRenameFinished(folder, s);

		// While multi-select is active, new nodes join it unselected. The null check is needed
		// because Awake creates the root before tree is assigned.
		if (tree != null && tree.isMultiSelectMode)
		{
			folder.isMultiSelectMode = true;
			folder.isSelectedInMultiSelectMode = false;
		}

		if (parent != null)
			parent.AddChild(folder);

		// This runs after AddChild, so HasSelectedParent can see the new parent chain.
		folder.isDisabledAsMoveToDestinaton = !CanBeUsedAsMoveDestination(folder);

		folder.notifications = 0;
		
		return folder;
	}

	/// <summary>
	/// Builds a file node for the sheet with its handlers; parent must not be null, and the file
	/// joins an active multi-select mode unselected.
	/// </summary>
	private DocumentFile CreateFile(Sheet doc, DocumentFolder parent)
	{
		DocumentFile file = new DocumentFile(doc);
		SubscribeFor(file);
		file.OnOpenClick += () => OnOpenClick(file);
		file.OnDoubleClick += () => OnOpenClick(file);
		file.OnRenameFinished += (nm, desc) => OnRenameFinished(file, nm, desc);

		if (tree.isMultiSelectMode)
		{
			file.isMultiSelectMode = true;
			file.isSelectedInMultiSelectMode = false;
		}

		parent.AddChild(file);
		file.notifications = 0;
		return file;
	}

	private void SubscribeFor(DocumentNode node)
	{
		node.OnClick += () => OnSelectClick(node);
	}

	/// <summary>
	/// Priority: in multi-select the panel shows the selected count. While filtering it shows the
	/// selected node, or counts of unfiltered files and folders when nothing is selected. Otherwise
	/// it shows the selected node or an empty state.
	/// </summary>
	private void RefreshRightPanel()
	{
		if (!rightPanel.Visible)
			return;
		
		if (tree.isMultiSelectMode)
			rightPanel.ShowSelected(tree.GetSelectedFilesCount());
		else if (listBuilder.isFiltering)
		{
			if (selectedElement != null)
			{
				if (selectedElement.isFile)
					rightPanel.ShowDocument((selectedElement as DocumentFile).document);
				else
					rightPanel.ShowFolder(selectedElement as DocumentFolder);
			}
			else
			{
				int filesFound = 0;
				int foldersFound = 0;

				// The count walks the whole tree, including nodes inside closed folders.
				tree.RunAction(
					node => 
					{
						if (!node.isFiltered)
						{
							if (node.isFile) 
								filesFound ++; 
							else 
								foldersFound ++;
						}
					}
				);

				rightPanel.ShowFound(filesFound, foldersFound);
			}
		}
		else if (selectedElement != null)
		{
			if (selectedElement.isFile)
				rightPanel.ShowDocument((selectedElement as DocumentFile).document);
			else
				rightPanel.ShowFolder(selectedElement as DocumentFolder);
		}
		else
			rightPanel.ShowEmpty();
	}

	/// <summary>
	/// Files open in full view only outside multi-select mode, so clicks there only toggle
	/// selection.
	/// </summary>
	private void OnOpenClick(DocumentFile doc)
	{
		if (tree.isMultiSelectMode)
			return;

		if (doc.document != null)
			Singleton<SheetFullViewScreen>.Instance.OpenFullViewAndSetSheet(doc.document.UUID);
	}

	/// <summary>
	/// Opening a folder acts only while filtering: it reveals the folder in the tree, leaves
	/// filtered mode and clears both filter inputs.
	/// </summary>
	private void OnOpenClick(DocumentFolder doc)
	{
		if (listBuilder.isFiltering)
		{
			doc.isOpen = true;
			SelectElementAndScrollTo(doc);
			ToggleFilteredMode(false);
			ClearFilter();
		}
	}

	private void ToggleFilteredMode(bool filtered)
	{
		listBuilder.ToggleFilteredMode(filtered);
		rightPanelIsDirty = true;
	}

	/// <summary>
	/// Toggles one node; a folder passes its new state to all descendants, and deselecting any node
	/// also deselects every ancestor, because a folder counts as selected only with all its
	/// contents.
	/// </summary>
	private void OnSelectToggleClick(DocumentNode doc)
	{
		doc.isSelectedInMultiSelectMode = !doc.isSelectedInMultiSelectMode;
		if (doc.isFolder)
		{
			doc.RunAction(t => t.isSelectedInMultiSelectMode = doc.isSelectedInMultiSelectMode);
		}

		if (!doc.isSelectedInMultiSelectMode)
		{
			DocumentFolder folder = doc.parent;
			while (folder != null)
			{
				folder.isSelectedInMultiSelectMode = false;
				folder = folder.parent;
			}
		}

		tree.UpdateSelectedInChildren();
		tree.RunAction(t => t.RefreshViews());
		rightPanelIsDirty = true;
	}

	private void OnOpenCloseFolderClick(DocumentFolder doc)
	{
		// The open root cannot be collapsed, so the tree always stays visible.
		if (doc == tree && tree.isOpen)
		{
			Debug.Log("no closing main node");
			return;
		}

		doc.isOpen = !doc.isOpen;

		if (!doc.isOpen)
		{
			// Closing a folder also closes all its subfolders, and a selection that is now hidden
			// is dropped.
			doc.RunAction(t => t.isOpen = false);
			CheckIfSelectedElementIsVisibleInHierarchy();
		}


		listBuilder.SetDirty();
	}

	/// <summary>
	/// In multi-select mode a click toggles the node, or selects a range when Left Shift is held;
	/// in every mode the clicked node then becomes the single selection.
	/// </summary>
	private void OnSelectClick(DocumentNode doc)
	{
		if (doc.isMultiSelectMode)
		{
			if (Input.GetKey(KeyCode.LeftShift))
				OnSelectShiftToggleClick(doc);
			else
				OnSelectToggleClick(doc);
		}

		Select(doc);
		listBuilder.SetDirty();
	}

	/// <summary>
	/// Shift-click sets every visible node from the current selection (or the root) to toClick to
	/// the anchor's state. If the range already has that state throughout, it is flipped instead.
	/// Example: anchor selected and every node in range selected, so all become deselected.
	/// </summary>
	private void OnSelectShiftToggleClick(DocumentNode toDoc)
	{
		DocumentNode fromDoc;
		if (selectedElement == null)
			fromDoc = tree;
		else
			fromDoc = selectedElement;

		bool select = fromDoc.isSelectedInMultiSelectMode;

		if (fromDoc == null || toDoc == null)
			return;

		if (fromDoc == toDoc)
		{
			OnSelectToggleClick(fromDoc);
			return;
		}

		List<DocumentNode> nodesInHierarchy = listBuilder.GetFullVisibleList();

		int fromIndx = nodesInHierarchy.IndexOf(fromDoc);
		int toIndx = nodesInHierarchy.IndexOf(toDoc);

		// The range is skipped if either end is not in the visible list, for example a node inside
		// a closed folder.
		if (fromIndx < 0 || toIndx < 0)
			return;
		
		int firstIndx = Mathf.Min(fromIndx, toIndx);
		int lastIndx = Mathf.Max(fromIndx, toIndx);

		bool allSelected = true;
		for (int i = firstIndx; i <= lastIndx; i ++)
			if (nodesInHierarchy[i].isSelectedInMultiSelectMode != select)
			{
				allSelected = false;
				break;
			}
		if (allSelected)
			select = !select;

		for (int i = firstIndx; i <= lastIndx; i ++)
		{
			DocumentNode t = nodesInHierarchy[i];
			t.isSelectedInMultiSelectMode = select;
			if (t.isFolder)
			{
				t.RunAction(e => e.isSelectedInMultiSelectMode = select);
			}
		}


		// Folders whose children are not all selected are deselected before the counts are
		// recalculated.
		tree.UnselectFoldersIfNotAllChildrenSelected();
		tree.UpdateSelectedInChildren();
		tree.RunAction(t => t.RefreshViews());
		rightPanelIsDirty = true;
	}


	private List<DocumentNode> FoundPathInOrder(DocumentNode fromDoc, DocumentNode toDoc, bool next)
	{
		if (fromDoc == null || toDoc == null)
			return null;

		if (fromDoc == toDoc)
			return null;

		List<DocumentNode> path = new List<DocumentNode>();
		bool found = false;

		for (DocumentNode next_doc = fromDoc; next_doc != null;)
		{
			next_doc = tree.FindNextInOrder(next_doc, next, skipClosedFolders: false);
			if (next_doc != null)
				path.Add(next_doc);

			if (next_doc == toDoc)
			{
				found = true;
				break;
			}
		}
		if (found)
			return path;
		else
			return null;
	}

	private void OnRenameFinished(DocumentFolder doc, string sname)
	{
		// The root has no parent, so it cannot be renamed.
		if (doc.parent == null)
			return;

		// An empty name keeps the old one, but the rename view is still closed; a clashing name is
		// made unique among sibling folders.
		if (!string.IsNullOrEmpty(sname))
			doc.SetName(GetUniqueNameBetweenChildFolders(sname, doc.parent, doc));

		doc.IsRenameView = false;

		DoFilter(doc);
		doc.RefreshViews();
		listBuilder.SetDirty();
	}

	private void OnRenameFinished(DocumentFile doc, string sname, string desc)
	{
		// A file name must be unique across all sheets of the project, not only within its folder;
		// the description is saved even when the name is left empty.
		if (!string.IsNullOrEmpty(sname))
			doc.SetName(GetUniqueNameBetweenOtherDocs(sname, doc.document));

		DocumentHelper.SetDescription(doc.document, desc);
		doc.UpdateOnFileChanged();
		doc.IsRenameView = false;

		DoFilter(doc);
		doc.RefreshViews();
		listBuilder.SetDirty();
	}

    private string GetUniqueNameBetweenOtherDocs(string name, Document doc)
    {
        var docs = SheetsHelper.GetSheets();
        // The document itself is excluded by UUID, so keeping its current name does not force a
        // new suffix.
        var names = docs.FindAll(s => s.UUID != doc.UUID).ConvertAll(s2 => ProjectHelper.Name(s2));
        return DocumentHelper.GenerateNewName(name, names);
    }

	private string GetUniqueNameBetweenChildFolders(string name, DocumentFolder doc, DocumentFolder exclude)
	{
		var folders = doc.children.FindAll(c => c.isFolder && c != exclude);
		var names = folders.ConvertAll(f => f.name);
		return DocumentHelper.GenerateNewName(name, names);
	}

	private void Select(DocumentNode elem)
	{
		// Re-selecting the same node returns early, so no refresh is triggered.
		if (selectedElement == elem)
			return;

		if (selectedElement != null)
			selectedElement.isSelected = false;

		selectedElement = elem;

		if (selectedElement != null)
			selectedElement.isSelected = true;

		OnSelectedElementChanged();
	}


	private void OnSelectedElementChanged()
	{
		RefreshRenameButtonAccessablility();
		RefreshApplyMoveBtnInteractable();
		rightPanelIsDirty = true;
	}

	/// <summary>
	/// A node that listBuilder cannot find in the hierarchy is no longer visible, so the selection
	/// is dropped.
	/// </summary>
	private void CheckIfSelectedElementIsVisibleInHierarchy()
	{
		if (selectedElement != null)
		{
			int idx = listBuilder.GetElementIndexInHierarchy(selectedElement);
			if (idx == -1)
				Select(null);
		}
	}

	protected virtual void HandleOnFilterChanged()
	{
		filterIconToggle.SetState(oldSheetFilters.AnyFilterSelected());

		// Clearing every filter unfilters all nodes and scrolls back to the selection; otherwise
		// each node is filtered again and the list switches to filtered mode.
		if (!HasFilters()) 
		{
			tree.RunAction(SetNotFiltered);

			if (selectedElement != null)
				SelectElementAndScrollTo(selectedElement);
			ToggleFilteredMode(false);
		} 
		else 
		{
			tree.RunAction(DoFilter);
			ToggleFilteredMode(true);
		}
		listBuilder.SetDirty();
	}

	/// <summary>
	/// The target folder for new folders and imports: the selected folder, the parent of a selected
	/// file, or the root.
	/// </summary>
	private DocumentFolder SelectedElementFolder()
	{
		DocumentFolder folder = null;

		if (selectedElement != null)
		{
			if (selectedElement.isFolder)
				folder = selectedElement as DocumentFolder;
			else 
				folder = selectedElement.parent;
		}

		if (folder == null)
			folder = tree;
		
		return folder;
	}

	private void CreateNewFolder()
	{
        Statistics.AddStat(vim.StatActionType.FULLVIEW_ADDED_NEW_FOLDER_IN_GALLERY, null);
		DocumentFolder folder = SelectedElementFolder();
		// The default name is made unique among sibling folders, and the node opens in rename view
		// at once.
		string name = GetUniqueNameBetweenChildFolders("New Folder", folder, null);
        DocumentFolder newFolder = CreateFolder(name, folder);
		newFolder.inputNameString = name;
		newFolder.IsRenameView = true;
		SelectElementAndScrollTo(newFolder);
	}

	public void SelectElementAndScrollTo(Document doc)
	{
		DocumentFile f = tree.Find(doc);
		if (f != null)
			SelectElementAndScrollTo(f);
	}

	/// <summary>
	/// Opens every ancestor before selecting, so the node has a hierarchy index to scroll to.
	/// </summary>
	private void SelectElementAndScrollTo(DocumentNode elem)
	{
		DocumentNode.OpenHierarchyToElement(elem);

		Select(elem);

		int elemIdx = listBuilder.GetElementIndexInHierarchy(elem);
		if (elemIdx >= 0)
			listBuilder.ShowElement(elemIdx);

		listBuilder.SetDirty();
	}

	private bool HasFilters()
	{
		return !filterInput.IsNullOrEmpty() || oldSheetFilters.AnyFilterSelected();
	}

	private void ClearFilter()
	{
		filterInput.Clear();
		oldSheetFilters.Reset();
	}

	/// <summary>
	/// Move-to mode needs at least one selected node. It clears the filters, shows folders only,
	/// ends multi-select on every node, and disables folders that are selected or lie inside a
	/// selected folder, so nothing can move into itself.
	/// </summary>
	private void OpenMoveToMode()
	{
		if (!tree.HasSelectedElements())
			return;

		ClearFilter();
		listBuilder.ToggleFoldersMode(true);

		SelectToolbarsMode(MOVE_TO_TOOLBAR);

		tree.RunAction(
			t =>
			{
				t.isDisabledAsMoveToDestinaton = !CanBeUsedAsMoveDestination(t);
				t.isMultiSelectMode = false;
				t.RefreshViews();
			}
			);

		selectFolderToolbar.SetActive(true);

		Select(null);
		RefreshApplyMoveBtnInteractable();
	}

	private void SelectToolbarsMode(int indx)
	{
		// The folder-picking toolbar is shown only in move-to mode; the buttons are refreshed
		// because their rules depend on the toolbar index.
		selectFolderToolbar.SetActive(indx == MOVE_TO_TOOLBAR);
        toolbarsGroup.Select(indx);
        RefreshButtons();
	}

	private bool CanBeUsedAsMoveDestination(DocumentNode destinaton)
	{
		return destinaton.isFolder && !destinaton.HasSelectedParent();
	}

    private bool CanRename(DocumentNode node)
    {
        return node != null && node != tree;
    }

	private void RenameSelected()
	{
        if (!CanRename(selectedElement))
            return;

        if (selectedElement.isFile)
        {
            DocumentFile file = selectedElement as DocumentFile;
            file.inputNameString = selectedElement.name;
            file.inputDescString = DocumentHelper.GetDescription(file.document);
        }
        else
        {
            DocumentFolder folder = selectedElement as DocumentFolder;
            folder.inputNameString = selectedElement.name;
        }

        selectedElement.IsRenameView = true;
        selectedElement.RefreshViews();

        // The filter panel is hidden while renaming.
        ToggleFilters(false);
	}

	private void DeleteSelected()
	{
		if (!tree.HasSelectedElements())
			return;

		// After the confirmation, or a refusal, select mode always ends.
		Action<bool> action = (doDelete) => 
		{
			if (doDelete)
			{
				tree.DeleteBy(n => n.isSelectedInMultiSelectMode, permanently: false);
				CheckIfSelectedElementRemoved();
				UpdateNotifications();
			}

			CancelSelectMode();
			listBuilder.SetDirty();
		};
			
		int selectedElemsCount = tree.GetSelectedFilesCount();
		// When the selected count is zero (for example only empty folders are selected), deletion
		// runs at once without asking.
		if (selectedElemsCount != 0)
		{
			string question = string.Format(UserText.DeleteDocuments, selectedElemsCount);
			Singleton<MessageBoxWindow>.Instance.ShowConfirmation(question, UserText.Yes, UserText.No, action);
		}
		else
		{
			action(true);
		}
	}

	private void ApplyMoveTo()
	{
		if (selectedElement == null || !CanBeUsedAsMoveDestination(selectedElement))
		{
			Debug.LogError("selected parent folder");
			return;
		}

        Statistics.AddStat(vim.StatActionType.FULLVIEW_MOVED_IN_GALLERY, null);
		// The destination is opened so the moved nodes are visible, then the gallery returns to
		// default mode with all multi-select state cleared.
		tree.MoveSelectedTo(selectedElement as DocumentFolder);
		selectedElement.isOpen = true;
		ClearFilter();

		SelectToolbarsMode(DEFAULT_TOOLBAR);

		listBuilder.ToggleFoldersMode(false);

		tree.RunAction(
			t =>
			{
				t.isDisabledAsMoveToDestinaton = false;
				t.isMultiSelectMode = false;
				t.isSelectedInMultiSelectMode = false;
				t.RefreshViews();
			}
		);

		tree.UpdateSelectedInChildren();
		rightPanelIsDirty = true;
		
	}

	private void CancelMoveToMode()
	{
		// This only acts in move-to mode. It returns to select mode with multi-select restored;
		// the per-node selection flags are left as they were.
		if (toolbarsGroup.GetSelected() != MOVE_TO_TOOLBAR)
			return;

		ClearFilter();
		Select(null);
	
		listBuilder.ToggleFoldersMode(false);

		SelectToolbarsMode(SELECT_MODE_TOOLBAR);

		tree.RunAction(
			t =>
			{
				t.isDisabledAsMoveToDestinaton = false;
				t.isMultiSelectMode = true;
				t.RefreshViews();
			}
			) ;

		tree.UpdateSelectedInChildren();
		rightPanelIsDirty = true;
	}

	private void OpenSelectMode()
	{
		if (oldSheetFilters.Visible)
			ToggleFilters(false);
		Select(null);
		// Index 1 is SELECT_MODE_TOOLBAR.
		SelectToolbarsMode(1);
		tree.RunAction(
			t => 
			{
				t.isMultiSelectMode = true;
				t.isSelectedInMultiSelectMode = false;
				t.RefreshViews();
			}
			);
		tree.UpdateSelectedInChildren();
		rightPanelIsDirty = true;
	}

	private void CancelSelectMode()
	{
		// This only acts in select mode; the gallery returns to default with every node's
		// multi-select flags cleared.
		if (toolbarsGroup.GetSelected() != SELECT_MODE_TOOLBAR)
			return;

		SelectToolbarsMode(DEFAULT_TOOLBAR);
		tree.RunAction(t => 
			{
				t.isMultiSelectMode = false; 
				t.isSelectedInMultiSelectMode = false; 
				t.RefreshViews();
			}
			); 
		
		tree.UpdateSelectedInChildren();
		rightPanelIsDirty = true;
	}

	/// <summary>
	/// Only selected files are exported; after the user picks a folder, the export runs on the
	/// progress screen.
	/// </summary>
	private void ExportGroup()
	{
		List<DocumentFile> selectedFiles = new List<DocumentFile>();

		tree.RunAction(node =>
			{
				if (node.isSelectedInMultiSelectMode && node.isFile)
					selectedFiles.Add(node as DocumentFile);
			});
		int countSelectedElements = selectedFiles.Count;
		if (countSelectedElements <= 0)
			return;

		
		Action<bool, string> openFolderPath = (bool ok, string path) =>
		{
			if (!ok)
				return;
			
			IEnumerable<float> exporting = ExportGroupImpl(path, selectedFiles);

			ui.screens.ProgressScreen.Run(exporting, ErrornHandler, ExportFinishedHandler);
		};
		NativeDialogs.OpenSelectFolderDialog(string.Empty, openFolderPath);
	}

	/// <summary>
	/// Tiled sheets are exported one by one, then the remaining sheets go to the renderer in one
	/// batch. Progress example: 4 files (2 tiled) give 0.25 per file, so tiled file index 1 at 50%
	/// reports 0.25 + 0.5 * 0.25 = 0.375; the batch maps its progress into 0.5 to 1.
	/// </summary>
	private IEnumerable<float> ExportGroupImpl(string path, List<DocumentFile> elements2Export)
	{
		breakExport = false;
		// The first yield hands control back before any export work starts.
		yield return 0;
		int numberOfExportedElements = 0;

		List<DocumentFile> tiledSheets = new List<DocumentFile>();
		List<DocumentFile> pdfSheets = new List<DocumentFile>();
		for (int i = 0; i < elements2Export.Count; i ++)
		{
			DocumentFile elem = elements2Export[i];
			if(elem.document.BodyType == Sheet.BodyTypeEnum.Tiled)
                tiledSheets.Add(elem);
			else
				pdfSheets.Add(elem);
		}
		ui.screens.ProgressScreen.OperationName = "Exporting...";
		ui.screens.ProgressScreen.Information = string.Format("{0} of {1}", 1, elements2Export.Count);
		float elementProgress = 1f / elements2Export.Count;
		for (int i = 0; i < tiledSheets.Count; i++)
		{
			if (breakExport)
				yield break;
			ui.screens.ProgressScreen.Information = string.Format("{0} of {1}", i + 1, elements2Export.Count);
            float baseProgress = Convert.ToSingle(i) / elements2Export.Count;
            yield return baseProgress;

			DocumentFile element = tiledSheets[i];
			ui.screens.ProgressScreen.OperationName = "Exporting " + element.name;

			// Colons in names become dots; ExportTiledSheet then appends the .png extension.
			string fullPath = string.Format("{0}", System.IO.Path.Combine(path, element.name.Replace(':', '.')));
			IEnumerable<float> elementExportingProcess = ExportTiledSheet(fullPath, element);
			foreach(float percent in elementExportingProcess)
			{
				yield return baseProgress + percent * elementProgress;
			}
			// An exported file is deselected, so cancelling later leaves only the unexported files
			// selected.
			element.isSelectedInMultiSelectMode = false;
			numberOfExportedElements ++;
		}


		if(pdfSheets.Any())
		{
			List<Sheet> inputList = new List<Sheet>();
			for (int i = 0; i < pdfSheets.Count; i++)
			{
				DocumentFile elem = pdfSheets[i];
				inputList.Add(elem.document);
			}

			Action<Sheet, int> onStartSheet = (Sheet sheet, int count) => 
			{
				ui.screens.ProgressScreen.OperationName = "Exporting " + DocumentHelper.GetFullName(sheet);
				// The renderer's count is offset by the number of tiled sheets, giving one
				// numbering across the whole export.
				ui.screens.ProgressScreen.Information = string.Format("{0} of {1}", tiledSheets.Count + count, elements2Export.Count);
			};

			Action<VectorDocumentRenderedSheetDesc> onFinishSheet = (VectorDocumentRenderedSheetDesc desc) =>
			{
				string name = DocumentHelper.GetFullName(desc.sheet);
				string fullPath = string.Format("{0}", System.IO.Path.Combine(path, name.Replace(':', '.')));
				fullPath += ".png";
				Debug.LogWarning("len: " + desc.length);

				// FileMode.Create overwrites a file with the same name in the target folder.
				using (FileStream writer = new FileStream(fullPath, FileMode.Create))
				{
					writer.Write(desc.pixels,0, desc.length);
				}
			};



			// On a failed sheet the user chooses Skip or Retry, and the renderer's callback
			// receives the matching code.
			Action<Sheet, amazon.lib.ResultInfo, Action<int>> onError = (Sheet sheet, amazon.lib.ResultInfo inf, Action<int> callback) =>
			{
				int SKIP = 0, RETRY = 2;
				Func<bool, bool> errorHandler = skip =>
				{
					if (skip)
						callback(SKIP);
					else
						callback(RETRY);
					return false;
				};

				aux.Trace.Confirmation("{0} sheet export failed", UserText.Skip, UserText.Retry, errorHandler);
			};

			Func<bool> breakProccess = () =>
			{
				return breakExport;
			};

			float baseProgress = (float)tiledSheets.Count / elements2Export.Count;
			float restProgress = 1f - baseProgress;
			int dpi = 300;
			int sizeLimit = 4096;

			IEnumerable<float> processExportPdfs = VectorDocumentProcessor.Instance.AsyncGetFullSheetImages(inputList, dpi, sizeLimit , onStartSheet, onFinishSheet, onError, breakProccess);
			foreach(float percent in processExportPdfs)
			{
				yield return baseProgress + percent * restProgress;
			}
		}

		yield return 1;
	}

	/// <summary>
	/// The file is written by the SheetExporter enumerator, and its progress values are passed
	/// through unchanged.
	/// </summary>
	public IEnumerable<float> ExportTiledSheet(string path, DocumentFile fileNode)
	{
			path += ".png";
			IEnumerator<float> localEnumerator = Singleton<SheetExporter>.Instance.ExportTiledSheetAsEnumerator(path, fileNode.document, isPng: true);

			while(localEnumerator.MoveNext())
				yield return localEnumerator.Current;
	}

	private void ExportFinishedHandler()
	{
		Singleton<application.logic.FeaturesController>.Instance.RevertState();
	}

	/// <summary>
	/// Cancel stops this export loop and also asks the video track exporter to stop; the handler
	/// always returns false.
	/// </summary>
	private bool ErrornHandler(MessageBoxWindow.UserDecisionEnum result)
	{
		switch (result)
		{
			case MessageBoxWindow.UserDecisionEnum.Cancel:
				breakExport = true;
				Singleton<VideoTrackExporter>.Instance.StopExport();
				break;

			case MessageBoxWindow.UserDecisionEnum.Ok:
				break;
		}

		return false;
	}

	private class ItemSearchRequest : SearchRequest5<DocumentNode>
	{
		public ItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId)
		{
		}
	
		/// <summary>
		/// Matching ignores case and tests the search text as a substring of the node's name or its
		/// cached description. An empty request matches every node.
		/// </summary>
		public override bool MatchFilter (DocumentNode item)
		{
			if (StringRequest == string.Empty)
				return true;

			string desc = item.GetCashedDescription();
			string request = StringRequest.ToLower();
			return item.name.ToLower().Contains(request) || (desc != null && desc.ToLower().Contains(request));
		}
	}
}
