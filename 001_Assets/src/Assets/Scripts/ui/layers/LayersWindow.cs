/*
 * Builds and shows a scrolling, filterable list of rooms, either as a flat list or grouped under
 * one header per scene level. Awake wires up the rooms toggle, the object pools, the scene events
 * and the filter. StartLoadingObjects runs only while the data is dirty and calls UpdateListView,
 * which starts the BuildList coroutine; that coroutine clears the pools and caches and runs
 * GetItems to fill layers, nestedItemsByParentID and itemsByParentID. SynchronizeVisibleItems
 * recycles every pooled row and spawns only the rows near the scroll position. It runs after
 * loading, on filter or sorting changes, on scroll changes polled in Update, and on camera
 * elevation changes in Levels mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using iGUI;
using ui;
using ui.common;
using aux;
using vim;
using ui.screens;
using Screen = UnityEngine.Screen;

namespace layers
{
	// A window that displays rooms content.
	public class RoomsWindow : PanelChild
	{
        //-----------------------------------------------------------------------------------------
        public ExpandableComboBox	    sortingComboBox;
		/// <summary>
		/// State 1 means rooms are shown in the scene; the state is saved in PlayerPrefs under
		/// roomsEnabledSaveString.
		/// </summary>
		public ToggleButton				toggleRooms;
        public Element				    closeWindowButton;
        public TextureAnimation			progressAnimation;

        public ItemElement              itemPrefab;             // prefab for creating list of room items
        public ItemElement              nestedItemPrefab;       // prefab for creating list of nested items
        /// <summary>
        /// Header rows for levels; the three prefab pools are created in Awake and are always
        /// recycled together by RecycleAll.
        /// </summary>
        public RoomsLayerElement             layerPrefab;           // prefab for creating list of layer items

        public iGUIElement              scrollViewHolder;       // container for resizing scrollview
        public iGUIScrollViewExtented   scrollView;

        [SerializeField]
        private SimpleFilterViewImpl        objectsFilterView;      // filter request implementation view

        private iGUIElement                 holder;
        private iGUIElement                 progressAnimationHolder;
        /// <summary>
        /// Connected to filterRequest in Awake only when objectsFilterView is assigned; its change
        /// event redraws the visible rows.
        /// </summary>
        private FilterImpl<CategoryItem>    filter          = new FilterImpl<CategoryItem>();
        /// <summary>
        /// An empty StringRequest means no text filter, and that switches how GetFilteredItems and
        /// OnCameraElevationChanged behave.
        /// </summary>
        private LayerObjectsFilterRequest   filterRequest;
        /// <summary>
        /// Holds the running BuildList coroutine, or null when none is running, so UpdateListView
        /// and OnSceneClosed can stop it.
        /// </summary>
        private IEnumerator                 enumerator;

        /// <summary>
        /// dirty becomes loading in StartLoadingObjects and loaded at the end of BuildList; scene
        /// load and scene close both reset it to dirty.
        /// </summary>
        private enum InnerState { loading, loaded, dirty }


        // inner state
        private const float                 checkDtime      = 0.1f;
        /// <summary>
        /// Counts down in Update so the scroll position is polled every checkDtime seconds rather
        /// than every frame.
        /// </summary>
        private float                       checkDtimeLeft;
        /// <summary>
        /// Starts at -1, so the first poll sees a change from any non-negative scroll position and
        /// draws the list.
        /// </summary>
        private float                       previousScrollPosition = -1;

        private iGUIElement                 parentHolder;

        private const float                 minVerticalSpace = 0;        
        /// <summary>
        /// Added to the content height when sizing scrollViewHolder in AdoptScrollViewHeight.
        /// </summary>
        private const float                 toolBarHeight    = 144; 
        /// <summary>
        /// Fixed row height in pixels; it maps scroll offsets to list indices and places the rows.
        /// </summary>
        private const float                 itemHeight       = 47; 

        private string roomsEnabledSaveString = "SceneRoomsEnabled";

        // camera positon provider
        private CameraPositionProvider cameraPositionProvider;

        // stored data
        private List<CategoryRoomLayerWrapper>      layers          = new List<CategoryRoomLayerWrapper>();
        /// <summary>
        /// Room items per level header, keyed by the header's ID; each list is sorted by title, and
        /// the list for the "Current" header is refilled on camera elevation changes.
        /// </summary>
        private Dictionary<Guid, List<CategoryItem>> nestedItemsByParentID = new Dictionary<Guid, List<CategoryItem>>();
        /// <summary>
        /// Flat list of all room items, not grouped by parent; it is used in Name and Number modes
        /// and reordered when the sorting mode changes.
        /// </summary>
        private List<CategoryItemWrapper>           itemsByParentID  = new List<CategoryItemWrapper>();

        private InnerState innerState;
        /// <summary>
        /// Guid.Empty means no row is selected.
        /// </summary>
        Guid selectedItemID = Guid.Empty;

        /// <summary>
        /// Number of rows spawned at once, recomputed in Awake; for a screen height of 1080, 1080 /
        /// 47 truncates to 22, which gives 32.
        /// </summary>
        private int maxItemCount       = 30;

        private const string keyRoomsFilter = "rooms.filter";

        /// <summary>
        /// The values match the radio item IDs in sortingComboBox and the integer saved in
        /// PlayerPrefs. Levels shows level headers with nested items; the others show the flat
        /// list.
        /// </summary>
        enum sortingType
        {
            Name,
            Number,
            Levels,
        }

        sortingType currentState;


        /// <summary>
        /// Stays Guid.Empty until GetItems creates the Current header; OnCameraElevationChanged
        /// does nothing while it is empty.
        /// </summary>
        private Guid currentLevelID = Guid.Empty; // storing last added dummy level (for storing current camera level copy)

        #region Monobehaviour methods
        // init	resources and set initial	values
        protected override void Awake() {
            // Starting dirty lets the first StartLoadingObjects call build the list.
            innerState = InnerState.dirty;
			// call	the base version of Awake for panel
			base.Awake();
            // Defaults to 1, so rooms are enabled when nothing has been saved yet.
            toggleRooms.CurrentState = PlayerPrefs.GetInt(roomsEnabledSaveString, 1);
            toggleRooms.clickCallback += HandleToggleRoomsCallback;

            cameraPositionProvider = GetComponent<CameraPositionProvider>();
            if (cameraPositionProvider != null)
            {
                cameraPositionProvider.OnCameraElevationChanged += OnCameraElevationChanged;
            }

            // The extra 10 rows cover the area above and below the visible part that
            // SynchronizeVisibleItems also spawns.
            maxItemCount = 10 + (int)(Screen.height / itemHeight);            
            // This container's height caps the window height in AdoptScrollViewHeight.
            parentHolder = gameObject.transform.parent.GetComponent<iGUIContainer>();

            // creating pools 
            if (nestedItemPrefab) ObjectPoolExtensions.CreatePool(nestedItemPrefab, 30);
            if (layerPrefab) ObjectPoolExtensions.CreatePool(layerPrefab, 10);
            if (itemPrefab) ObjectPoolExtensions.CreatePool(itemPrefab, 10);
            if (closeWindowButton != null) closeWindowButton.clickCallback += OnCloseButton;


            SceneLoader.Instance.SceneClosed += OnSceneClosed;
            SceneLoader.Instance.SceneLoaded += OnSceneLoaded;

            // The saved integer is cast back to the enum; the default of 0 is Name.
            currentState = (sortingType)PlayerPrefs.GetInt(keyRoomsFilter, 0);

            if (objectsFilterView != null) {
				filterRequest = new LayerObjectsFilterRequest(objectsFilterView, 0);
				filter.ConnectRequest(filterRequest);
				filter.OnFilterChanged += () => {
                    SynchronizeVisibleItems();
				};
			}
            if (progressAnimation)
                progressAnimationHolder = progressAnimation.GetComponent<iGUIElement>();
        }
        // invoke actions on first update cycle
        void Start() {
            if (sortingComboBox != null) {
                // The saved mode is shown before the handler is subscribed, so this assignment
                // does not run OnSelectedSortingStrategyChanged.
                sortingComboBox.Items.SelectedItemId = (int)currentState;
                sortingComboBox.Items.OnSelectedItemChanged += OnSelectedSortingStrategyChanged;
                sortingComboBox.OnExpandedChanged += (b) => {
                    // The filter text field is passive while the combo box is expanded and becomes
                    // active again when it collapses.
                    objectsFilterView.TextField.passive = b;
                };
            }
        }
        void OnSelectedSortingStrategyChanged(RadioGroupItem obj) {
            // A null selection falls back to Name, because its value is 0.
            sortingType newStrategy = (sortingType)(obj != null ? obj.Id : 0);

            if (currentState == newStrategy)
                return;
            currentState = newStrategy;

            // Levels needs no sorting here, because the headers are ordered once in GetItems.
            if (currentState == sortingType.Name)
            {
                itemsByParentID.Sort((l1, l2) => { return String.Compare(l1.Title, l2.Title, StringComparison.InvariantCultureIgnoreCase); });
            }
            else if (currentState == sortingType.Number)
            {
                itemsByParentID.Sort(CompareNumberStrings);
            }

            // Row positions change after sorting, so the selection is cleared before the redraw.
            UnselectCurrentItem();
            SynchronizeVisibleItems();

            PlayerPrefs.SetInt(keyRoomsFilter, (int)currentState);
        }

		void HandleToggleRoomsCallback()
		{
			// Toggle flips the state first, so the check below reads the new state.
			toggleRooms.Toggle();
			if (toggleRooms.CurrentState == 1) {
				RoomsManager.Instance.Show ();
			}
			else {
				RoomsManager.Instance.Hide ();
			}
            PlayerPrefs.SetInt(roomsEnabledSaveString, toggleRooms.CurrentState);
		}
        #endregion
        public bool RoomsOnSceneShouldBeVisible()
        {
            return toggleRooms.CurrentState == 1;
        }

        public void StartLoadingObjects(){
            // Calls made while loading or after loading are ignored, so the list is built once per
            // scene load.
            if (innerState != InnerState.dirty)
                return;
            innerState = InnerState.loading;
            UpdateListView();
        }

        /// <summary>
        /// Returns the nested list of the first header whose CategoryID matches, or a new empty
        /// list when there is no such header or it has no entry.
        /// </summary>
        public List<CategoryItem> GetItemsForLayer(int layerID)
        {
            foreach(CategoryRoomLayerWrapper item in layers)
            {
                if (item.CategoryID == layerID)
                {
                    if (nestedItemsByParentID.ContainsKey(item.ID))
                    {
                        return nestedItemsByParentID[item.ID];
                    }
                    // The search stops at the first matching header even when that header has no
                    // nested entry.
                    break;
                }
            }
            return new List<CategoryItem>();
        }

        void OnSceneLoaded(string sceneName)
        {
            innerState = InnerState.dirty;
        }

		void OnSceneClosed(string sceneName) {

            // stop data collecting
            if (enumerator != null) StopCoroutine(enumerator);
			// Hides the window before dropping all rows and caches; the next StartLoadingObjects
			// call rebuilds them.
			Visible = false;
			
			RecycleAll();
            layers.Clear();
            nestedItemsByParentID.Clear();
            innerState = InnerState.dirty;
		}

		void	SetLoadingEmptyMessage() {
			if (scrollView != null) {
				scrollView.NoElementsMessage = "Loading objects. Please wait...";
			}
		}
		void	SetDefaultEmptyMessage() {
			if (scrollView != null) {
				scrollView.NoElementsMessage = UserText.NoMatchesFound;
			}
		}

		void ActivateProgressIndicator() {
			SetLoadingEmptyMessage();
			if (!progressAnimation)
				return;
			
			progressAnimationHolder.enabled = true;
			progressAnimation.Play();
		}

		void	DeactivateProgressIndicator() {
			SetDefaultEmptyMessage();
			if (!progressAnimation)
				return;
			
			progressAnimation.Stop();
			progressAnimationHolder.enabled = false;
		}

		void	RecycleAll() {
            ObjectPoolExtensions.RecycleAll(itemPrefab);
            ObjectPoolExtensions.RecycleAll(nestedItemPrefab);
            ObjectPoolExtensions.RecycleAll(layerPrefab);
		}

        /// <summary>
        /// Stops data collecting and starts new 
        /// </summary>
		public	void UpdateListView() {
            // Stops any earlier build, so two coroutines never fill the shared collections at
            // once.
            if (enumerator != null) StopCoroutine(enumerator);

            enumerator = BuildList();
            ActivateProgressIndicator();
            StartCoroutine(enumerator);    
        }

        IEnumerator	BuildList() {

            // Pools and caches are cleared before refilling; itemsByParentID is replaced inside
            // GetItems instead.
            RecycleAll();
            layers.Clear();
            nestedItemsByParentID.Clear();

            IEnumerator localEnumerator = GetItems();
            // Forwards every yield from GetItems, so the progress indicator stays on until
            // GetItems has finished.
            while (localEnumerator.MoveNext())
            {
                yield return localEnumerator.Current;
            }

            DeactivateProgressIndicator();
            // Clearing the reference means later calls do not try to stop a coroutine that has
            // finished.
            enumerator = null;
            innerState = InnerState.loaded;
        }

        IEnumerator GetItems()
        {
            SceneDef sdef = SceneBuilder2.Instance.GetSceneDef();

            List<LevelDef> levels = sdef.levels;
            // A new list is assigned rather than cleared, so each build starts with an empty flat
            // list.
            itemsByParentID = new List<CategoryItemWrapper>();

            for (int i = 0; i < levels.Count; ++i)
            {
                LevelDef level = levels[i];

                // create and add layers
                var levelDummyLayer = new CategoryRoomLayerWrapper(new LayersTable.LayerState(level.id, level.name) { Passive = false })
                {
                    LayerPrefab = layerPrefab,
                    Elevation = level.elevation
                };

                var levelRoomObjects = RoomsProvider.Instance.GetObjectsForLevel(level.id);

                // if layer doesn't contain any nested items - ignore it
                if (levelRoomObjects.Count == 0)
                    continue;

                this.layers.Add(levelDummyLayer);
                nestedItemsByParentID.Add(levelDummyLayer.ID, new List<CategoryItem>());


                // create and add nested items
                foreach (var levelRoomObject in levelRoomObjects)
                {
                    var nestedItem = new CategoryItemWrapper(levelRoomObject, levelDummyLayer)
                    {
                        ItemPrefab = nestedItemPrefab
                    };
                    nestedItem.OnSelect += OnItemSelected;
                    nestedItem.OnTeleport += LayerItemTeleporter.Teleport;
                    
                    nestedItemsByParentID[levelDummyLayer.ID].Add(nestedItem);
                }
                // Nested items are always sorted by title, ignoring case, whatever the sorting
                // mode.
                nestedItemsByParentID[levelDummyLayer.ID].Sort((l1, l2) => { return String.Compare(l1.Title, l2.Title, StringComparison.InvariantCultureIgnoreCase); });
            }

            // Gives control back to Unity, which treats a plain number as a wait of one frame, so
            // the work is spread over frames.
            yield return 0.5f;

            // Uses the wrapper type's own default comparison to order the level headers.
            this.layers.Sort();

            // Pseudo-level with ID -1; it is inserted at index 0 after sorting, so it always stays
            // first, and its nested list starts empty.
            LayersTable.LayerState currentLevel = new LayersTable.LayerState(-1, "Current") { Passive = false };
            var currentlevelDummyLayer = new CategoryRoomLayerWrapper(currentLevel)
            {
                LayerPrefab = layerPrefab,
                Elevation = cameraPositionProvider != null ? cameraPositionProvider.GetCurrentCameraElevation() : 0f
            };
            currentLevelID = currentlevelDummyLayer.ID;
            this.layers.Insert(0, currentlevelDummyLayer);
            nestedItemsByParentID.Add(currentLevelID, new List<CategoryItem>());

            var objects = RoomsProvider.Instance.GetAllRoomObjects();

            // create and add items
            foreach (var layerObject in objects)
            {
                // Null entries from the provider are skipped.
                if (layerObject == null)
                    continue;

                // Flat items have no parent header, so null is passed as the parent.
                var item = new CategoryItemWrapper(layerObject, null)
                {
                    ItemPrefab = itemPrefab
                };
                item.OnSelect += OnItemSelected;
                item.OnTeleport += LayerItemTeleporter.Teleport;
                
                this.itemsByParentID.Add(item);
            }
            
            // In Levels mode the flat list keeps the order the provider gave.
            if (currentState == sortingType.Name)
            {
                itemsByParentID.Sort((l1, l2) =>
                {
                    return String.Compare(l1.Title, l2.Title, StringComparison.InvariantCultureIgnoreCase);
                });
            }
            else if (currentState == sortingType.Number)
            {
                itemsByParentID.Sort(CompareNumberStrings);
            }
            
            // First draw of the rows once all the collections are filled.
            SynchronizeVisibleItems();
            yield return 100f;
        }

        /// <summary>
        /// Orders items by the first run of digits in Number. Items with a number sort after items
        /// without one, and two items without numbers fall back to a string comparison that ignores
        /// case. For example, "Room 12" against "B3" compares 12 with 3, so "B3" comes first. "1A"
        /// and "1B" compare as equal.
        /// </summary>
        private int CompareNumberStrings(CategoryItemWrapper c1, CategoryItemWrapper c2)
        {
            int result = 0;
            
            int num1 = 0;
            int index1 = 0;
            bool hasNum1 = findFirstNum(c1.Number, out num1, out index1);

            int num2 = 0;
            int index2 = 0;
            bool hasNum2 = findFirstNum(c2.Number, out num2, out index2);

            if (!hasNum1 && !hasNum2)
            {
                result = String.Compare(c1.Number, c2.Number, StringComparison.InvariantCultureIgnoreCase );
            }
            else if (hasNum1 && !hasNum2)
                result = 1;
            else if (!hasNum1 && hasNum2)
                result = -1;
            else
                result = num1.CompareTo(num2);

            return result;
        }

        /// <summary>
        /// Finds the first run of digits. It returns false when there is none, or when the run is
        /// too large for an int, for example "99999999999", where TryParse fails and num becomes 0.
        /// </summary>
        private bool findFirstNum(string text, out int num, out int index)
        {
            Regex regex = new Regex(@"\d+");

            Match m = regex.Match(text);
            num = 0;
            index = 0;
            if (m.Success)
            {
                index = m.Index;
                return Int32.TryParse(m.Value, out num);
            }
            return false;
        }

        void OnCameraElevationChanged(float newElevation)
        {
            // Returns early until GetItems has built the headers and the Current header.
            if (layers == null || layers.Count == 0 || currentLevelID == Guid.Empty)
                return;

            // While a text filter is active, nothing is updated, not even the elevation.
            bool noFilter = string.IsNullOrEmpty(filterRequest.StringRequest);

            //Do not update in DrillDown mode
            if (!noFilter)
                return;

            var item = layers.FirstOrDefault(layer => layer.ID == currentLevelID);

            // An item may be null if the current level layer wasn't created yet
            if (item == null)
                return;

            // The elevation is stored even when the window is hidden; nested items are rebuilt
            // only when it is visible.
            item.Elevation = newElevation;

            if (!Visible)
                return;

            if (!nestedItemsByParentID.ContainsKey(currentLevelID))
                return;

            // Old wrappers are dropped and new ones are built, each subscribed to selection and
            // teleport.
            nestedItemsByParentID[currentLevelID].Clear();

            // Queries the provider with -1, the same ID that GetItems gave to the Current header.
            List<SceneBuilder2.ObjectColliderMem> levelRoomObjects = RoomsProvider.Instance.GetObjectsForLevel(-1);

            foreach (var levelRoomObject in levelRoomObjects)
            {
                var nestedItem = new CategoryItemWrapper(levelRoomObject, item)
                {
                    ItemPrefab = nestedItemPrefab
                };
                
                nestedItem.OnSelect += OnItemSelected;
                nestedItem.OnTeleport += LayerItemTeleporter.Teleport;
                nestedItemsByParentID[currentLevelID].Add(nestedItem);                
            }

            // Only Levels mode shows nested rows, so the other modes need no redraw.
            if (currentState == sortingType.Levels)
            {
                SynchronizeVisibleItems();
            }
        }

        void OnItemSelected(ItemElement item)
        {
            // Selecting the row that is already selected does nothing.
            if (item.Id == selectedItemID)
                return;            

            UnselectCurrentItem();
            this.selectedItemID = item.Id;

            ToolTip.Instance.NotifySelectedObjectChanged(item != null ? item.ObjectLink : null);
        }

        // unselct selected item
        public void UnselectCurrentItem()
        {
            // Searches only the items that pass the filter now; the ID is cleared in every case.
            var listItems = GetFilteredItems();

            foreach (var item in listItems)
            {
                if (item.ID == selectedItemID)
                {
                    ItemElement el = ((CategoryItemWrapper)item).GetItem();
                    // GetItem returns null when the row is not spawned, and then there is nothing
                    // to unselect.
                    if (el != null)
                        el.Unselect();
                    break;
                }
            }

            selectedItemID = Guid.Empty;
        }

        #region Monobehaviour methods
        // called every frame by unity
        void Update() {
            checkDtimeLeft -= Time.deltaTime;
            if (checkDtimeLeft <= 0f) {
                checkDtimeLeft  = checkDtime;

                // avoid redundant position refreshing for sorting related stuff
                if (Math.Abs(previousScrollPosition - scrollView.scrollPosition.y) < Mathf.Epsilon)
                    return;
                previousScrollPosition = scrollView.scrollPosition.y;
                // Redraws only when the scroll position has changed since the last poll.
                SynchronizeVisibleItems();
            }
        }
        #endregion


        // generates list of items depending on visible part
        void SynchronizeVisibleItems() {
            
            // get position of visible part    
            float scrollTop         = scrollView.scrollPosition.y;

            // Every row is recycled and the visible range is spawned again from the pools on each
            // call.
            RecycleAll();

            List<CategoryItem> listItems = GetFilteredItems();

            // Starts 470 pixels above the top of the view. For example, a scrollTop of 1000 gives
            // floor(530 / 47) = 11, and a scrollTop of 0 gives a negative index, which is clamped
            // to 0.
            int startIndex = Convert.ToInt32(Mathf.Floor((scrollTop - 470) / itemHeight));

            // init start
            startIndex = Mathf.Clamp(startIndex, 0, listItems.Count);

            // When startIndex equals Count the length becomes 0, so GetRange returns an empty
            // range and nothing is spawned.
            int length = startIndex + maxItemCount > listItems.Count ? listItems.Count - startIndex : maxItemCount;
            var visibleItems = listItems.GetRange(startIndex, length);
            // Rows are placed at absolute offsets; index 11 sits at 517 pixels.
            float itemPosition = startIndex * itemHeight;

            foreach (var item in visibleItems) {
                // A row is spawned in the selected look when its ID matches selectedItemID.
                item.Spawn(scrollView.transform, itemPosition, selectedItemID == item.ID);
                itemPosition += itemHeight;
            }

            // The content height comes from the full filtered count, not only the spawned rows.
            AdoptScrollViewHeight(listItems.Count);
        }


        /// <summary>
        /// Get items collection depending on filters applied
        /// </summary>
        /// <returns>filtered collection</returns>
        List<CategoryItem> GetFilteredItems()
        {
			List<CategoryItem> tmpList = new List<CategoryItem>();

            bool noStringRequest = string.IsNullOrEmpty(filterRequest.StringRequest);
            // fill list with items
            if (currentState == sortingType.Levels)
            {
                foreach (var layer in layers)
                {
                    bool layerAdded = false;
                    // A level header appears when it passes the filter by itself.
                    if (filter.PassFilter(layer))
                    {
                        tmpList.Add(layer);
                        layerAdded = true;
                    }

                    // Nested rooms are added only while a text filter is active; with no text,
                    // only the headers are listed.
                    if (!noStringRequest && nestedItemsByParentID.ContainsKey(layer.ID))
                    {
                        // titleAdded is true while the header is still missing. It is added before
                        // the first nested match, so matches always appear under their level.
                        bool titleAdded = !layerAdded;
                        foreach (var nested in nestedItemsByParentID[layer.ID])
                        {
                            if (filter.PassFilter(nested))
                            {
                                if (titleAdded)
                                {
                                    tmpList.Add(layer);
                                    titleAdded = false;
                                }

                                tmpList.Add(nested);
                            }
                        }
                    }
                }
            }
            else // only items list
            {
                foreach (var item in itemsByParentID)
                {
                    // With no text filter every item is listed, whatever the filter result.
                    if (filter.PassFilter(item) || noStringRequest)
                    {
                        tmpList.Add(item);
                    }
                }
            }

            return tmpList;
        }

        // Adopts windows height if there are too many (or too few) items to display in the window. 
        void AdoptScrollViewHeight(int itemCount) {
			if (scrollViewHolder == null)
				return;
			
			// An empty list is sized as one row.
			itemCount = (itemCount == 0) ? 1 : itemCount;
			float panelHeight	= itemHeight * itemCount;
            float parentHeight = parentHolder.getAbsoluteRect().height;
			// For example, 5 items give 5 × 47 + 144 = 379 pixels, capped by the parent
			// container's height.
			float height		= Mathf.Min(panelHeight + toolBarHeight, parentHeight);
			
			scrollViewHolder.setHeight(height);

			float areaHeight = 0;

			areaHeight += itemCount * itemHeight;

			// The scroll area is the row total minus one pixel; itemCount is at least 1 here, so
			// the area is at least 46.
			scrollView.areaHeight = areaHeight > 0 ? areaHeight - 1: 0;
			scrollViewHolder.refreshRect();
		}

        ///<summary>
        /// Hide this window and clear cache.
        /// </summary>
		public override	void Hide()
		{
            // Hides the rooms in the scene as well as the window itself.
            RoomsManager.Instance.Hide();
            base.Hide();
            // Backlight and transparency are reset only when a row is selected.
            if (HasSelectedItem())
            {
                if (!ToolTip.Instance.IsActive)
                    ToolTip.Instance.BacklightObject(null, false);
                LayerItemsTransparator.RestoreTransparency();
            }
		}

		// unused
		public override void	Minimize() {}

        // show this window
		public override	void Open() {
			// Shows the rooms in the scene only when the toggle is on; the window's own visibility
			// is not changed here.
			if (toggleRooms.CurrentState == 1)
                RoomsManager.Instance.Show();
		}

        // handler, called on close layers window button clicked
        private void OnCloseButton()
        {
            // The tooltip is set inactive first, so the check after FireClosed sees its state once
            // closing handlers have run.
            ToolTip.Instance.IsActive = false;
            ToolTip.Instance.BacklightObject(null, false);
            FireClosed();
            if(!ToolTip.Instance.IsActive)
                ToolTip.Instance.BacklightObject(null, false);
            LayerItemsTransparator.RestoreTransparency();
        }

        public bool HasSelectedItem()
        {
            return selectedItemID != Guid.Empty;
        }
	}
}
