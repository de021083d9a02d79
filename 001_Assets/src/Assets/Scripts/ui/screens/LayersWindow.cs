/*
 * Shows the scene's layers and their objects as one flat scrolling list, and drives layer
 * visibility and opacity through the shared LayersTable singleton. Loading runs as a coroutine
 * (UpdateListView → BuildList → GetItems). It fills `layers`, which holds the layer rows, and
 * `itemsByParentID`, which groups object rows by layer ID, yielding progress values so that large
 * scenes do not stall a frame. InnerState guards the load: scene events set it to dirty,
 * StartLoadingObjects starts a load only from dirty, and BuildList marks it loaded. Only rows near
 * the scroll position are spawned, from object pools. SynchronizeVisibleItems recycles and
 * respawns them whenever the filter changes or Update sees the scroll position move. The filter
 * combines the search text request and the discipline filters, and the same filter also decides
 * which rows the toolbar's bulk buttons act on.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using iGUI;

namespace layers
{
    public partial class LayersWindow : ui.screens.PanelChild
    {
        /// <summary>
        /// Scroll checks in Update run at most once per this many seconds, not on every frame.
        /// </summary>
        private const float checkDtime = 0.1f; // if we do many checks, we do it every X seconds
        private const float minVerticalSpace = 0.0f;
        /// <summary>
        /// Each list row is this many units tall; scroll offsets, spawn positions and the scroll
        /// area height are all multiples of it.
        /// </summary>
        private const float toolBarHeight = 144.0f;
        private const float itemHeight = 48.0f;

        // ----------------------------------------------------
        //   UI elements, let us set them in the editor
        //   we might be more flexible with text but let's keeps these for a while.
        //   We may want to change the appearance for different countries
        // ----------------------------------------------------
        public ui.common.ToggleButton filters; // Filters button for the search functionality

        public iGUIElement filtersBackground;
        public ui.common.Element makeVisibleAll; // Makes all layers/objects visible
        public ui.common.Element hideAll; // Hide all layers/objects visible
        public ui.common.Element transparencyOffAll; // Make all opaque
        public ui.common.Element transparencyOnAll; // Make all transparent

        public ObjectFilters objectsFilters;

        public ui.common.Element closeWindowButton; // Closes the window and unselects all objects
        public ui.common.TextureAnimation progressAnimation; // Spinning color puzzles
        public ItemElement nestedItemPrefab; // so far we allow only floors (layers)
        public LayerElement layerPrefab;
        public iGUI.iGUIElement scrollViewHolder;
        public ui.iGUIScrollViewExtented scrollView;
        [SerializeField]
        private SimpleFilterViewImpl objectsFilterView;

        private FilterImpl<CategoryItem> filter = new FilterImpl<CategoryItem>();
        private List<CategoryItem> layers = new List<CategoryItem>();
        /// <summary>
        /// Object rows grouped by the ID of their layer row. It is filled by GetItems and cleared
        /// together with `layers`.
        /// </summary>
        private Dictionary<System.Guid, List<CategoryItemWrapper>> itemsByParentID = new Dictionary<System.Guid, List<CategoryItemWrapper>>();
        private iGUIElement holder; // a little bit faster then transform
        private iGUIElement progressAnimationHolder;
        private LayerObjectsFilterRequest filterRequest;
        /// <summary>
        /// Starts at -1 so the first timed check in Update always counts as a scroll change, even
        /// at position 0, and builds the visible rows once.
        /// </summary>
        private float previousScrollPosition = -1.0f;
        private Guid selectedItemID = Guid.Empty; // means no selection
        /// <summary>
        /// The running BuildList coroutine. It is kept so that a new build or a scene close can
        /// stop it, and it is set back to null when the build finishes.
        /// </summary>
        private IEnumerator enumerator;
        private float checkDtimeLeft;

        /// <summary>
        /// Upper bound on rows spawned at once; Awake recomputes it from the screen height.
        /// </summary>
        private int maxItemCount = 30;
        private InnerState innerState;


		/// <summary>
		/// Looks up the object rows of the layer row whose CategoryID matches. It stops at the
		/// first matching layer row and returns a new empty list when there is no match or the
		/// layer has no objects.
		/// </summary>
		public List<CategoryItemWrapper> GetItemsForLayer(int layerID)
		{
			foreach (var item in this.layers)
			{
				if (item.CategoryID == layerID)
				{
					if (this.itemsByParentID.ContainsKey(item.ID))
					{
						return this.itemsByParentID[item.ID];
					}

					break;
				}
			}

			return new List<CategoryItemWrapper>();
		}



		public bool HasSelectedItem ()
		{
			return this.selectedItemID != System.Guid.Empty;
		}

		public override void Hide()
		{
			// Selection side effects are undone only when something was selected. The backlight is
			// removed only while the ToolTip is not active.
			base.Hide ();

			if (HasSelectedItem ())
			{
				if (!aux.Singleton<ToolTip>.Instance.IsActive)
				{
					aux.Singleton<ToolTip>.Instance.BacklightObject(null, false);
				}

				LayerItemsTransparator.RestoreTransparency();
			}
		}

		/// <summary>
		/// Narrows the window to 256 by hiding the discipline filter panel. Open restores the width
		/// to 512 only when the filters toggle is on.
		/// </summary>
		public override void Minimize()
		{
			if (this.objectsFilters != null)
			{
				this.objectsFilters.ToggleVisibility(false);
				this.holder.positionAndSize.width = 256;
			}
		}

		public override void Open()
		{
			if (this.objectsFilters != null && this.filters.CurrentState == 1)
			{
				this.objectsFilters.ToggleVisibility(true);
				this.holder.positionAndSize.width = 512;
			}
		}

		/// <summary>
        /// Close User interface. Hooks to the close element.
        /// </summary>
        private void OnCloseButton()
        {
			aux.Singleton<ToolTip>.Instance.IsActive = false;
			aux.Singleton<ToolTip>.Instance.BacklightObject(null, false);
            FireClosed();

			if (!aux.Singleton<ToolTip>.Instance.IsActive)
			{
				aux.Singleton<ToolTip>.Instance.BacklightObject(null, false);
			}

			LayerItemsTransparator.RestoreTransparency();
        }

        /// <summary>
        /// The holder and state are assigned before base.Awake runs, and the window starts dirty,
        /// so the first StartLoadingObjects call always loads.
        /// </summary>
        protected override void Awake()
        { // called when prefab instantiated
            holder = GetComponent<iGUIContainer>();
            innerState = InnerState.dirty;

            base.Awake();

            // Rows that fit on screen plus 10 spare, for example 10 + (int)(1080 / 48) = 10 + 22 =
            // 32 rows.
            maxItemCount = 10 + (int)(Screen.height / itemHeight);
            // ------------- Object Pools --------
            if (nestedItemPrefab != null)
            {
                nestedItemPrefab.CreatePool(30);
            }

            if (layerPrefab != null)
            {
                layerPrefab.CreatePool(10);
            }
            // -----------------------------------

            if (closeWindowButton != null)
            {
                closeWindowButton.clickCallback += OnCloseButton;
            }

            aux.Singleton<SceneLoader>.Instance.SceneClosed += OnSceneClosed;
            aux.Singleton<SceneLoader>.Instance.SceneLoaded += OnSceneLoaded;
            // Any change to layer states only refreshes the toolbar buttons; the list itself is
            // not rebuilt.
            aux.Singleton<LayersTable>.Instance.StatesChanged += (states) => EstimateToolBarState();

            if (makeVisibleAll != null)
            {
                makeVisibleAll.clickCallback += () =>
                {
                    OnMakeVisibleAll(true);
                };
            }

            if (hideAll != null)
            {
                hideAll.clickCallback += () =>
                {
                    OnMakeVisibleAll(false);
                };
            }

            if (transparencyOnAll != null)
            {
                transparencyOnAll.clickCallback += () =>
                {
                    OnMakeTransparentAll(true);
                };
            }

            if (transparencyOffAll != null)
            {
                transparencyOffAll.clickCallback += () =>
                {
                    OnMakeTransparentAll(false);
                };
            }

            if (filters != null)
            {
                filters.clickCallback += FiltersOnClickCallback;
            }

            if (objectsFilterView != null)
            {
                // The search text request is built from the serialized view and connected to the
                // same filter as the discipline filters, so a row must satisfy both requests.
                filterRequest = new LayerObjectsFilterRequest(objectsFilterView, 0);
                filter.ConnectRequest(filterRequest);
            }

            if (objectsFilters != null)
            {
                filter.ConnectRequest(objectsFilters);
                objectsFilters.OnFilterValueChanged += ObjectsFiltersOnOnFilterValueChanged;
            }

            // Any change in a connected request respawns the visible rows from the newly filtered
            // data.
            filter.OnFilterChanged += () => SynchronizeVisibleItems();

            if (this.progressAnimation != null)
            {
                this.progressAnimationHolder = this.progressAnimation.GetComponent<iGUI.iGUIElement>();
            }
        }

        /// <summary>
        /// Discipline filters act on the scene as well as on the list. Each layer's visibility in
        /// LayersTable is set to whether it matches the filter, and only layers whose visibility
        /// actually differs are written.
        /// </summary>
        private void ObjectsFiltersOnOnFilterValueChanged()
        {
            foreach (var item in this.layers)
            {
                var showLayer = this.objectsFilters.MatchFilter(item);
                var visibility = aux.Singleton<LayersTable>.Instance.IsVisibile(item.CategoryID);
                if (visibility != showLayer)
                {
                    aux.Singleton<LayersTable>.Instance.SetVisibility(item.CategoryID, showLayer, true);
                }
            }
        }

        private void FiltersOnClickCallback()
        {
            this.filters.Toggle(); // toggle the sprite

            if (this.filtersBackground != null)
            {
                this.filtersBackground.setEnabled(this.filters.CurrentState == 1);
            }

            if (this.objectsFilters != null)
            {
                this.objectsFilters.ToggleVisibility(this.filters.CurrentState == 1);
                // The window width follows the toggle: 512 with the filter panel shown, 256
                // without it.
                this.holder.setWidth(this.filters.CurrentState == 1 ? 512 : 256);
            }
        }

        /// <summary>
        /// Changes only layers that pass the current filter, so hidden rows are left untouched.
        /// </summary>
        private void OnMakeVisibleAll(bool state)
        {
            foreach (var item in this.layers)
            {
                if (this.filter.PassFilter(item))
                {
                    aux.Singleton<LayersTable>.Instance.SetVisibility(item.CategoryID, state, true);
                }
            }
        }

        private void OnMakeTransparentAll(bool state)
        {
            foreach (var item in this.layers)
            {
                if (this.filter.PassFilter(item))
                {
                    // The flag is inverted because LayersTable takes an opaque flag, so
                    // transparent = true is sent as opaque = false.
                    aux.Singleton<LayersTable>.Instance.SetOpaque(item.CategoryID, !state, true);
                }
            }
        }

        /// <summary>
        /// Counts the filtered layers, and how many of them are visible and how many transparent,
        /// then disables buttons that would change nothing. For example, with 4 layers all visible
        /// and 2 transparent, only "make visible" is passive. With none visible, only "make
        /// visible" stays active. With zero filtered layers, visible == items holds, so "make
        /// visible" is passive and the others keep their earlier settings.
        /// </summary>
        private void EstimateToolBarState()
        {
            var items = 0;
            var visible = 0;
            var transaparent = 0;
            foreach (var item in this.layers)
            {
                if (this.filter.PassFilter(item))
                {
                    ++items;
                    var areItemsVisible = aux.Singleton<LayersTable>.Instance.IsVisibile(item.CategoryID);
                    if (areItemsVisible)
                    {
                        ++visible;
                    }

                    var areItemsTransparent = aux.Singleton<LayersTable>.Instance.IsTransparent(item.CategoryID);
                    if (areItemsTransparent)
                    {
                        ++transaparent;
                    }
                }
            }

            var makeVisibleActive = true;
            var hideActive = true;
            var transparencyOnActive = true;
            var transparencyOffActive = true;
            if (visible == items)
            {
                makeVisibleActive = false;
            }
            else if (visible == 0)
            {
                hideActive = false;
                transparencyOnActive = false;
                transparencyOffActive = false;
            }

            // Transparency states are judged only when something is visible. When nothing is
            // visible, the earlier branch has already disabled both transparency buttons.
            if (visible != 0)
            {
                if (transaparent == items)
                {
                    transparencyOnActive = false;
                }
                else if (transaparent == 0)
                {
                    transparencyOffActive = false;
                }
            }

            this.makeVisibleAll.Passive = !makeVisibleActive;
            this.hideAll.Passive = !hideActive;
            this.transparencyOnAll.Passive = !transparencyOnActive;
            this.transparencyOffAll.Passive = !transparencyOffActive;
        }

        private void OnDestroy()
        {
            // The SceneLoader instance may already be gone during shutdown, so unsubscribing is
            // skipped when it is null.
            if (aux.Singleton<SceneLoader>.Instance == null)
            {
                return;
            }

            aux.Singleton<SceneLoader>.Instance.SceneClosed -= OnSceneClosed;
            aux.Singleton<SceneLoader>.Instance.SceneLoaded -= OnSceneLoaded;
        }

        /// <summary>
        /// A load starts only from the dirty state, so repeated calls during or after a load do
        /// nothing until a scene event sets the state back to dirty.
        /// </summary>
        public void StartLoadingObjects()
        {
            if (innerState != InnerState.dirty)
            {
                return;
            }

            innerState = InnerState.loading;
            EstimateToolBarState();
            UpdateListView();
        }

        private void OnSceneLoaded(string sceneName)
        {
            innerState = InnerState.dirty;
        }

        /// <summary>
        /// Stops any build in progress before clearing the data it fills. The next
        /// StartLoadingObjects then rebuilds from scratch because the state is set back to dirty.
        /// </summary>
        private void OnSceneClosed(string sceneName)
        { // no need to refresh window, it will be lighter to recreate it over again
            if (enumerator != null)
            {
                StopCoroutine(enumerator);
            }

            Visible = false;
            RecycleAll();
            layers.Clear();
            itemsByParentID.Clear();
            innerState = InnerState.dirty;
        }

        private void SetLoadingEmptyMessage()
        { // displays a message in listview
            if (scrollView != null)
            {
                scrollView.NoElementsMessage = "Loading objects. Please wait...";
            }
        }

        private void SetDefaultEmptyMessage()
        { // displays a message in listview
            if (scrollView != null)
            {
                scrollView.NoElementsMessage = aux.UserText.NoMatchesFound;
            }
        }

        private void ActivateProgressIndicator()
        {
            SetLoadingEmptyMessage();

            // Uses Unity's overloaded bool on the component, so a missing or destroyed animation
            // skips the play and stop calls. The empty-list message is still switched first.
            if (!progressAnimation)
            {
                return;
            }

            progressAnimationHolder.enabled = true;
            progressAnimation.Play();
        }

        private void DeactivateProgressIndicator()
        {
            SetDefaultEmptyMessage();

            if (!progressAnimation)
            {
                return;
            }

            progressAnimation.Stop();
            progressAnimationHolder.enabled = false;
        }

        private void RecycleAll()
        { // let us recycle. No instantiation and destroying, it's can be more heavy for unity
            nestedItemPrefab.RecycleAll();
            // Layer states keep a reference to their spawned view. That reference is cleared here,
            // before the layer views go back to the pool, so no state points at a recycled object.
            if (aux.Singleton<LayersTable>.Instance && aux.Singleton<LayersTable>.Instance.layersStates != null)
            {
                foreach (var layer in aux.Singleton<LayersTable>.Instance.layersStates)
                {
                    layer.View = null;
                }
            }

            layerPrefab.RecycleAll();
        }

        /// <summary>
        /// Restarts loading: the previous coroutine is stopped first, so two builds never fill
        /// `layers` at the same time.
        /// </summary>
        public void UpdateListView()
        {
            if (enumerator != null)
            {
                StopCoroutine(enumerator);
            }

            enumerator = BuildList();
            ActivateProgressIndicator();
            StartCoroutine(enumerator);
        }

        /// <summary>
        /// Builds list of the items.
        /// Handles items expanding/collapsing and scene changing
        /// </summary>
        /// <returns>enumerator to be used in coroutines</returns>
        IEnumerator BuildList()
        {
            RecycleAll(); // if something was there in the scroll view I'd like to kill it

            // bugfix: трюк с layers.clear должен очистить итератор от объектов MemberCollider
            // generated by RecycleAll and prevent enumerator assertion violation
            this.layers.Clear();
            this.itemsByParentID.Clear();

            // The inner enumerator is driven manually so that each progress value it yields is
            // passed straight through to Unity's coroutine runner.
            var localEnumerator = GetItems();

            while (localEnumerator.MoveNext())
            {
                yield return localEnumerator.Current;
            }

            DeactivateProgressIndicator();

            // Cleared before the state changes to loaded, so a later UpdateListView does not stop
            // a coroutine that has already finished.
            enumerator = null;
            this.innerState = InnerState.loaded;
            EstimateToolBarState();
        }

        IEnumerator GetItems()
        {
            float progress = 0;
            Debug.Log(string.Format("Layers count: {0} Objects Count: {1}", aux.Singleton<LayersTable>.Instance.layersStates.Count, SceneBuilder2.Instance.GetLayersObjectCount()));
            // Progress is split evenly over layers plus objects. For example, 5 layers and 95
            // objects give a step of 0.01, so progress reaches about 1 once every layer and object
            // is counted. Skipped rooms and unmatched objects do not advance it.
            float step = 1f / (aux.Singleton<LayersTable>.Instance.layersStates.Count + SceneBuilder2.Instance.GetLayersObjectCount());

            var roomsLayerID = aux.Singleton<LayersTable>.Instance.GetRoomsLayerID();

            for (int i = 0; i < aux.Singleton<LayersTable>.Instance.layersStates.Count; i++)
            {
                var layer = aux.Singleton<LayersTable>.Instance.layersStates[i];
                if (layer.Id == roomsLayerID)
                {
                    continue; // rooms will have their own treatment
                }

                var layerWrapper = new CategoryLayerWrapper(layer) { LayerPrefab = this.layerPrefab };
                layers.Add(layerWrapper);

                // Yields once per layer, so the layer phase spreads over one frame for each layer.
                yield return (progress += step);
            }

            this.layers.Sort((l1, l2) => l1.Title.CompareTo(l2.Title));

            // Shows the sorted layer rows before the object pass begins, so the list is not empty
            // while objects are still being gathered.
            this.SynchronizeVisibleItems();

            var objects = SceneBuilder2.Instance.GetAllObjects();

            // When the scene has semantic types, objects are grouped by semantic type; otherwise
            // they are grouped by object type. Either value is compared with layer CategoryIDs.
            bool asSemantic = SceneBuilder2.Instance.ExistSemanticTypes();

            Func<SceneBuilder2.ObjectColliderMem, bool, int> getType = (obj, isSemantic) => isSemantic ? (int)obj.def.semanticType : (int)obj.def.objectType;

            int objectCounter = 0;
            foreach (var obj in objects)
            {
                var type = getType.Invoke(obj, asSemantic);

                if (type == roomsLayerID)
                {
                    continue; // rooms will have their own treatment
                }

                CategoryLayerWrapper itemsLayer = null;
                foreach (CategoryItem layer in this.layers)
                {
                    if (layer.CategoryID == type)
                    {
                        itemsLayer = layer as CategoryLayerWrapper;
                        break;
                    }
                }

                // Objects whose type matches no listed layer get no row.
                if (itemsLayer == null)
                {
                    continue;
                }

                var item = new CategoryItemWrapper(obj, itemsLayer) { ItemPrefab = this.nestedItemPrefab };
                item.OnSelect += OnItemSelected;
                item.OnTeleport += LayerItemTeleporter.Teleport;

                if (!itemsByParentID.ContainsKey(itemsLayer.ID))
                {
                    itemsByParentID.Add(itemsLayer.ID, new List<CategoryItemWrapper>());
                }

                itemsByParentID[itemsLayer.ID].Add(item);
                objectCounter++;
                progress += step;

                // Yields once per 30 objects, so 95 objects cost three yields plus whatever the
                // loop needs to finish.
                if (objectCounter % 30 == 0)
                {
                    yield return progress; // no way for loop to freeze the system
                }
            }

            // Each layer's objects are sorted by title only after all of them have been gathered,
            // and the rows are then spawned again in that final order.
            foreach (var layer in this.layers)
            {
                if (this.itemsByParentID.ContainsKey(layer.ID))
                {
                    this.itemsByParentID[layer.ID].Sort((l1, l2) => l1.Title.CompareTo(l2.Title));
                }
            }

            SynchronizeVisibleItems();
            yield break;
        }

        /// <summary>
        /// Selecting a new item first unselects the old one. Re-selecting the same item keeps the
        /// selection and only repeats the highlighting.
        /// </summary>
        private void OnItemSelected(ItemElement item)
        { // If another item was selected earlier, have to unselect it.

            if (item.Id != selectedItemID)
            {
                UnselectCurrentItem();
                selectedItemID = item.Id;
            }

            // Rooms do not get the backlight or the transparency effect; other objects are backlit
            // through the ToolTip and all other objects are made transparent.
            if (!item.IsRoom)
            {
                aux.Singleton<ToolTip>.Instance.BacklightObject(item.ObjectLink, false);  
                LayerItemsTransparator.MakeAllObjectsTransparent();
            }
        }

        /// <summary>
        /// Searches only the currently filtered rows, so a selected row that the filter hides is
        /// not told to unselect. The stored selection is cleared in either case.
        /// </summary>
        public void UnselectCurrentItem()
        {
            var allData = GetFilteredItems();
            foreach (var dataItem in allData)
            {
                if (dataItem.ID == selectedItemID)
                {
                    var wrapper = ((CategoryItemWrapper)dataItem).GetItem();
                    if (wrapper != null)
                    {
                        wrapper.Unselect();
                    }

                    break;
                }
            }

            selectedItemID = Guid.Empty;
        }

        private void Update()
        { // perhaps we don't need to check it on every frame
            // The timer counts down by frame time. When it reaches zero it is reset to checkDtime,
            // so scroll checks run about every 0.1 s.
            checkDtimeLeft -= Time.deltaTime;

            if (checkDtimeLeft <= 0.0f)
            { // Might recreate UI only when we need to
                checkDtimeLeft = checkDtime; // time to make a new check
                float diff = Math.Abs(previousScrollPosition - scrollView.scrollPosition.y);
                if (diff < Mathf.Epsilon)
                { // nothing has changed, no need to expensive check
                    return;
                }

                previousScrollPosition = scrollView.scrollPosition.y;
                SynchronizeVisibleItems();
            }
        }

        void SynchronizeVisibleItems()
        { // we have to change display accordingly when user scrolls the view
            float position = scrollView.scrollPosition.y;
            RecycleAll(); // prepare for drawing again
            List<CategoryItem> allData = GetFilteredItems();
            // A fixed lead in scroll units. Rows start being skipped only after scrolling past it,
            // which keeps rows just above the view spawned.
            float offset = 480;
            // For example, at scroll position 960: (960 − 480) / 48 = 10, so rows begin at index
            // 10. At position 0 the value is −10, which the clamp raises to 0.
            int topIndex = Convert.ToInt32(Mathf.Floor((position - offset) / itemHeight)); // the first item that is visible
            topIndex = Mathf.Clamp(topIndex, 0, allData.Count);
            // Takes maxItemCount rows or whatever remains. With 25 rows, topIndex 10 and
            // maxItemCount 32, count is 15. Clamping topIndex to Count keeps GetRange in range,
            // giving zero rows at worst.
            int count = (topIndex + maxItemCount) > allData.Count ? allData.Count - topIndex : maxItemCount;
            var visibleItems = allData.GetRange(topIndex, count);
            // Rows are placed at their absolute list position, so row 10 starts at y = 480 even
            // though it is the first one spawned.
            float startheight = topIndex * itemHeight; // the first item y-pos
            foreach (var categoryItem in visibleItems)
            {
                categoryItem.Spawn(scrollView.transform, startheight, selectedItemID == categoryItem.ID);
                startheight += itemHeight;
            }

            // The scroll area is sized for all filtered rows, not just the spawned ones, so the
            // scrollbar reflects the whole list.
            AdoptScrollViewHeight(allData.Count);
        }

        List<CategoryItem> GetFilteredItems()
        {
            List<CategoryItem> storage = new List<CategoryItem>();
            // Object rows are listed only while there is search text; with an empty search, only
            // layer rows can appear.
            bool searchIsEmpty = string.IsNullOrEmpty(filterRequest.StringRequest);

            foreach (var layer in layers)
            {
                bool layerAdded = false;
                if (filter.PassFilter(layer))
                {
                    storage.Add(layer);
                    layerAdded = true;
                }

                if (!searchIsEmpty && itemsByParentID.ContainsKey(layer.ID))
                { // search for objects only if the search string was filled                    
                    // A layer that fails the filter is still added, once and ahead of its first
                    // matching object, so every object row appears under its layer.
                    bool addLayer = !layerAdded;
                    foreach (var item in itemsByParentID[layer.ID])
                    {
                        if (filter.PassFilter(item))
                        {
                            if (addLayer)
                            {
                                storage.Add(layer);
                                addLayer = false;
                            }

                            storage.Add(item);
                        }
                    }
                }
            }

            return storage;
        }

        private void AdoptScrollViewHeight(int itemCount)
        {
            if (scrollViewHolder == null)
            {
                return;
            }

            // An empty list is treated as one row, so the area stays one row high for the "no
            // elements" message. For example, 0 rows gives 48 − 1 = 47, and 20 rows give 960 − 1 =
            // 959.
            itemCount = itemCount == 0 ? 1 : itemCount;

            float fullHeight = 0.0f;
            fullHeight += itemCount * itemHeight;
            scrollView.areaHeight = fullHeight > 0.0f ? fullHeight - 1.0f : 0.0f;
            scrollViewHolder.refreshRect();
        }

        /// <summary>
        /// Load lifecycle: dirty (needs a load) → loading (coroutine running) → loaded. Scene load
        /// and scene close both set it back to dirty.
        /// </summary>
        private enum InnerState
        {
            loading = 0,
            loaded,
            dirty
        }
    }
}
