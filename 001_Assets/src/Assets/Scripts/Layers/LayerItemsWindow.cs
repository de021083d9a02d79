/*
 * Shows, in the right panel, a scrollable, filterable and sortable list of either one layer's
 * scene objects or one level's rooms, depending on Mode. UpdateListView records the layer, shows a
 * progress indicator and starts a coroutine that wraps every object, yields every 30 objects,
 * sorts the list by the combo box choice and then renders. Rendering is virtualized:
 * SynchronizeVisibleItems recycles every pooled row and spawns only a window of maxItemCount rows
 * derived from the scroll offset. It reruns on filter, sort and selection changes, and on scroll
 * movement checked every 0.1 s. Selection is kept as an ID in selectedItemID, so it survives
 * recycling, and Guid.Empty means nothing is selected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;
using Daltalia.Localization;

namespace layers
{
	public partial class LayerItemsWindow : ui.screens.PanelChild
	{
		/// <summary>
		/// Chooses the data source (layer objects from SceneBuilder2, or level rooms from
		/// RoomsProvider), the title, the empty-list text and the window OnReturn goes back to.
		/// </summary>
		public enum Mode
		{
			RoomsView,
			ItemsView,
		}

		private const float toolBarHeight = 192;
		/// <summary>
		/// Fixed row height in pixels, used both to place rows and to map a scroll offset back to a
		/// row index.
		/// </summary>
		private const float itemHeight = 48;
		private const float minVerticalSpace = 0f;

		private const string loadingMessage = "Loading objects. Please wait...";
		private const string noCollisions = "Optimization settings for this project don't allow working with objects' info (collisions are disabled)";

		public ui.common.ExpandableComboBox sortingComboBox;
		public ui.common.Element returnToLayerWindowButton;
		public ui.common.Element closeWindowButton;
		public ui.iGUIScrollViewExtented scrollView;
		public iGUIElement scrollViewHolder;
		public ui.common.TextureAnimation progressAnimation;

		public ui.common.Element LayerName;
		public ItemElement itemPrefab;
		public iGUILabel windowTitle;

		iGUIElement progressAnimationHolder;

		List<CategoryItemWrapper> layerItems = new List<CategoryItemWrapper>();

		int activeLayerID;

		FilterImpl<CategoryItemWrapper> filter = new FilterImpl<CategoryItemWrapper>();
		[SerializeField]
		SimpleFilterViewImpl objectsFilterView;

		/// <summary>
		/// Overwritten in Awake to 10 + Screen.height / 48; for example, a 1080 px screen gives 10
		/// + 22 = 32 rows.
		/// </summary>
		int maxItemCount = 30;
		Guid selectedItemID = Guid.Empty;

		iGUIElement parentHolder;

		/// <summary>
		/// Seconds between the scroll checks in Update.
		/// </summary>
		float checkDtime = 0.1f;
		ui.common.Area cbSortHolder;

		float checkDtimeLeft;
		/// <summary>
		/// Starts at -1 so that the first check in Update always counts as a change and renders.
		/// </summary>
		float previousScrollPosition = -1;

		public bool HasSelectedItem() {
			return selectedItemID != Guid.Empty;
		}

		public override void Minimize()
		{
			//nothing...
		}

		public override void Open()
		{
			//nothing...
		}
			
		void OnClose()
		{
			BeforeClose();
			FireClosed();
		}

		/// <summary>
		/// Shared by OnClose and OnReturn: it clears the filter text, recycles all rows, empties
		/// the list and restores object transparency.
		/// </summary>
		void BeforeClose()
		{
			objectsFilterView.TextField.Value = string.Empty;
			ClearAllItems();
			// The object highlight is removed only while the tooltip is inactive.
			if(!Singleton<ToolTip>.Instance.IsActive)
				Singleton<ToolTip>.Instance.BacklightObject(null, false);

			LayerItemsTransparator.RestoreTransparency();
		}
		public override void Hide()
		{
			Singleton<ToolTip>.Instance.IsActive = false;
			if (Singleton<RoomsManager>.Instance.isActiveAndEnabled)
			{
				Singleton<RoomsManager>.Instance.Hide();
			}
			base.Hide();
		}

		protected override void Awake()
		{
			base.Awake();

			cbSortHolder = sortingComboBox.GetComponent<ui.common.Area>();
			maxItemCount = 10 + (int)(Screen.height / itemHeight);

			parentHolder = transform.parent.GetComponent<iGUIContainer>();

			if(itemPrefab != null)
				itemPrefab.CreatePool(30);

			// Applies the current collision state before subscribing, so the empty-list text is
			// right from the start.
			AreCollisionsPresentChanged(Singleton<FeaturesHlp>.Instance.AreCollisionsPresent);
			Singleton<FeaturesHlp>.Instance.AreCollisionsPresentChanged += AreCollisionsPresentChanged; //for adapting UI if project's quality settings don't allow colliders
			Singleton<SceneLoader>.Instance.SceneLoaded += OnSceneLoaded;

			if(closeWindowButton != null)
				closeWindowButton.clickCallback += OnClose;

			if(returnToLayerWindowButton != null)
				returnToLayerWindowButton.clickCallback += OnReturn;

			if(progressAnimation != null)
				progressAnimationHolder = progressAnimation.GetComponent<iGUIElement>();

			if(objectsFilterView != null)
			{
				filter.ConnectRequest(new LayerItemsFilterRequest(objectsFilterView));
				// Any change of the filter re-renders the visible window from the filtered list.
				filter.OnFilterChanged += () =>
				{
					SynchronizeVisibleItems();
				};
			}
		}

		void Start()
		{
			if(sortingComboBox != null)
			{
				sortingComboBox.Items.OnSelectedItemChanged += OnSelectedSortingStrategyChanged;
				// While the sort list is expanded, the filter text field is made passive.
				sortingComboBox.OnExpandedChanged += (b) => {objectsFilterView.TextField.passive = b;};
				sortingComboBox.Items.SelectedItemId = 0;
			}
			LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLabel;
		}

		/// <summary>
		/// Id 1 sorts by Number and any other id sorts by Title, both ordinally, so "10" comes
		/// before "9".
		/// </summary>
		void OnSelectedSortingStrategyChanged(ui.common.RadioGroupItem obj) {
			if(obj.Id == 1)
			{
				layerItems.Sort((l1, l2) => { return string.Compare(l1.Number, l2.Number, StringComparison.Ordinal); });	
			}
			else
			{
				layerItems.Sort((l1, l2) => { return string.Compare(l1.Title, l2.Title, StringComparison.Ordinal); });	
			}
			SynchronizeVisibleItems();
		}

		void OnReturn()
		{
			BeforeClose();

			if(currentMode == Mode.ItemsView)
			{
				Singleton<ui.screens.RightPanel>.Instance.Child = Singleton<LayersWindow>.Instance;
			}
			else
			{
				Singleton<ui.screens.RightPanel>.Instance.Child = Singleton<RoomsWindow>.Instance;
			}

		}

		void ActivateProgressIndicator()
		{
			SetLoadingEmptyMessage();
			// Without an animation, only the empty-list text changes.
			if(!progressAnimation)
				return;

			progressAnimationHolder.enabled = true;
			progressAnimation.Play();
		}

		void DeactivateProgressIndicator()
		{
			SetDefaultEmptyMessage();
			if(!progressAnimation)
				return;

			progressAnimation.Stop();
			progressAnimationHolder.enabled = false;
		}

		/// <summary>
		/// Stacks the scroll view's children top to bottom using each one's own height, then sets
		/// the scrollable area to the total height.
		/// </summary>
		void ArrangeItems(iGUIScrollView scrollView)
		{
			float gap = minVerticalSpace;
			float areaHeight = gap;
			for(int i = 0; i < scrollView.items.Length; ++i)
			{
				var item = scrollView.items[i];
				item.setY(areaHeight);
				var itemSize = item.getAbsoluteRect();
				areaHeight += gap + itemSize.height;
			}

			scrollView.areaHeight = areaHeight > 0 ? areaHeight - 1 : 0; //magic number - don't sync scrollable region with view area to avoid scrollbar artifacts
			scrollView.refreshRect();
		}           

		/// <summary>
		/// Ignored in RoomsView or when this panel is not the right panel's child. The layer id is
		/// the collider's semantic type when the scene has semantic types, otherwise its
		/// objectType. If the object is on another layer, the list is rebuilt and the selection
		/// runs as a callback after the build, because rows exist only once the coroutine ends.
		/// </summary>
		public void SelectItem(SceneBuilder2.Obj item)
		{
			if(item == null)
				return;
			if(currentMode == Mode.RoomsView)
				return; // in this view mode all objectColliders are filtered

			bool isThisPanelSelected = Singleton<ui.screens.RightPanel>.Instance.Child == LayerItemsWindow.Instance;
			if(!isThisPanelSelected)
				return;

			int objectLayerId;

			if(SceneBuilder2.Instance.ExistSemanticTypes())
			{
				objectLayerId = item.GetColliderDef().semanticType;
			}
			else
			{
				objectLayerId = (int)item.GetColliderDef().objectType;
			}

			if(objectLayerId != activeLayerID)
			{
				ClearAllItems();
				string layerTitle = string.Empty;
				var layers = LayersTable.Instance.layersStates;
				// If no layer has this id, the title stays empty.
				for(var i = 0; i < layers.Count; ++i)
				{
					if(layers[i].Id == objectLayerId)
					{
						layerTitle = layers[i].Title;
						break;
					}
				}

				Action callback = () => {
					SelectCategoryItem(item);
				};

				UpdateListView(objectLayerId, layerTitle, callback);
				return;
			}

			SelectCategoryItem(item);
		}
		/// <summary>
		/// Finds the row's y by adding 48 for each entry of the unfiltered layerItems passed before
		/// the match; the fifth entry gives 192. It scrolls only when that y lies above the
		/// viewport or below its bottom edge.
		/// </summary>
		void SelectCategoryItem(SceneBuilder2.Obj itemObj)
		{
			float position = 0;
			foreach(var categoryItem in layerItems)
			{
				var item = categoryItem as CategoryItemWrapper;
				// Entries without an object link are skipped and do not advance the position.
				if(item == null || item.ObjectLink == null)
					continue;

				if(item.ObjectLink == itemObj)
				{
					selectedItemID = item.ID;
					Vector2 itemPosition = new Vector2(0, position);
					var bscroll = (itemPosition.y > (scrollView.scrollPosition.y + scrollView.getAbsoluteRect().height)) ||
						(itemPosition.y < scrollView.scrollPosition.y);
					if (scrollView && bscroll)
					{
						scrollView.scrollTo(itemPosition, 0.0f);
					}
					SynchronizeVisibleItems();
					break;
				}

				position += itemHeight;
			}
		}

		/// <summary>
		/// Clicking the selected row again keeps the selection. Non-room items are highlighted and
		/// all objects are made transparent on every click, while rooms only notify the tooltip
		/// when the selection changes.
		/// </summary>
		void OnItemSelected(ItemElement item)
		{
			bool newColliderSelected = item.Id != selectedItemID;
			if(newColliderSelected)
			{
				UnselectCurrentItem();
				selectedItemID = item.Id;
				Vector2 itemPosition = new Vector2(item.Holder.positionAndSize.x, item.Holder.positionAndSize.y);

				var bscroll = (itemPosition.y > scrollView.scrollPosition.y + scrollView.getAbsoluteRect().height) ||
				               (itemPosition.y < scrollView.scrollPosition.y);

				if (scrollView && bscroll)
				{
					scrollView.scrollTo(itemPosition);
				}
			}

			if(item.IsRoom == false)
			{
				Singleton<ToolTip>.Instance.BacklightObject(item.ObjectLink, false);
				LayerItemsTransparator.MakeAllObjectsTransparent();
			}
			else if(newColliderSelected)
			{
				Singleton<ToolTip>.Instance.NotifySelectedObjectChanged(item != null ? item.ObjectLink : null);
			}
		}

		/// <summary>
		/// Looks for the selected ID only among rows that pass the filter. If the wrapper has no
		/// element, the loop stops and only the ID is cleared.
		/// </summary>
		public void UnselectCurrentItem()
		{
			var filteredList = filter.PassFilter(layerItems);
			foreach(var _item in filteredList)
			{
				var item = _item as CategoryItemWrapper;
				if(item.ID == selectedItemID)
				{
					var element = item.GetItem();
					if(element == null)
						break;

					element.Unselect();
					if(!element.IsRoom)
					{
						Singleton<ToolTip>.Instance.BacklightObject(null, false);
						LayerItemsTransparator.RestoreTransparency();
					}
					break;
				}
			}
			selectedItemID = Guid.Empty;
		}

		/// <summary>
		/// In RoomsView, room geometry is shown or hidden as RoomsWindow decides before the list is
		/// rebuilt.
		/// </summary>
		public void UpdateListView(int layerID, string layerName, Action callback = null)
		{
			if(currentMode == Mode.RoomsView)
			{
				if(Singleton<RoomsWindow>.Instance.RoomsOnSceneShouldBeVisible())
				{
					Singleton<RoomsManager>.Instance.Show();
				}
				else
				{
					Singleton<RoomsManager>.Instance.Hide();
				}
			}
			if(LayerName != null)
			{
				LayerName.Title = layerName;
			}
			UpdateListView(layerID, callback);
		}

		void UpdateListView(int layerID, Action callback = null)
		{
			// Set before the coroutine starts, so SelectItem compares against the new layer at
			// once.
			activeLayerID = layerID;

            ActivateProgressIndicator();

			IEnumerator buildCoroutine = BuildList(activeLayerID, callback);
			StartCoroutine(buildCoroutine);
		}

		void ClearAllItems()
		{
			itemPrefab.RecycleAll();
			layerItems.Clear();
		}

		/// <summary>
		/// Drains GetItems step by step so its progress values are passed on as this coroutine's
		/// yields. The callback runs after the list is built, sorted and rendered, before the
		/// indicator stops.
		/// </summary>
		IEnumerator BuildList(int layerID, Action callback = null)
		{
			ClearAllItems();

			var wait = GetItems(layerID);
			while(wait.MoveNext())
			{
				yield return wait.Current;
			}

			if(callback != null)
				callback();

			DeactivateProgressIndicator();
		}

		/// <summary>
		/// Wraps each object and wires its select and teleport events. It yields at objects 0, 30,
		/// 60 and so on, so a 100-object layer spreads over four yields.
		/// </summary>
		IEnumerator GetItems(int layerID)
		{
			float progress = 0;
			List<SceneBuilder2.ObjectColliderMem> objects = new List<SceneBuilder2.ObjectColliderMem>();
			if(currentMode == Mode.ItemsView)
			{
				objects = SceneBuilder2.Instance.GetLayersObjectList(layerID);
			}
			else
			{
				objects = RoomsProvider.Instance.GetObjectsForLevel(layerID);
			}

			// With zero objects the step is infinite, but the loop body never runs, so it is not
			// used.
			float step = 1f / objects.Count;
			int objectCounter = 0;

			foreach(var layerObject in objects)
			{
				CategoryItemWrapper item = new CategoryItemWrapper(layerObject);
				item.ItemPrefab = itemPrefab;
				item.OnSelect += OnItemSelected;
				item.OnTeleport += LayerItemTeleporter.Teleport;
				layerItems.Add(item);

				if(objectCounter % 30 == 0)
				{
					progress += step;
					yield return progress;
				}
				objectCounter++;

				progress += step;
			}				

			// Uses the same rule as OnSelectedSortingStrategyChanged, so a freshly built list
			// matches the current combo box choice.
			if(sortingComboBox.Items.SelectedItemId == 1)
			{
				layerItems.Sort((l1, l2) => { return string.Compare(l1.Number, l2.Number, StringComparison.Ordinal); });	
			}
			else
			{
				layerItems.Sort((l1, l2) => { return string.Compare(l1.Title, l2.Title, StringComparison.Ordinal); });	
			}
			SynchronizeVisibleItems();
		}

		/// <summary>
		/// Re-renders at most once per checkDtime, and only when the vertical scroll position has
		/// moved since the last check.
		/// </summary>
		void Update()
		{
			checkDtimeLeft -= Time.deltaTime;
			if(checkDtimeLeft <= 0)
			{
				checkDtimeLeft = checkDtime;

				//check auto-scroll
				if(Math.Abs(previousScrollPosition - scrollView.scrollPosition.y) < Mathf.Epsilon)
					return;
				
				previousScrollPosition = scrollView.scrollPosition.y;
				SynchronizeVisibleItems();
			}
		}

		/// <summary>
		/// Example: with scrollY at 480, the first row is (480 - 0 - 192) / 48 = 6. With 100
		/// filtered items and 32 rows, it spawns items 6 to 37 at y = 288, 336 and so on.
		/// </summary>
		void SynchronizeVisibleItems()
		{
			float scrollY = scrollView.scrollPosition.y;

			itemPrefab.RecycleAll();

			var filteredLayerItems = filter.PassFilter(layerItems);
			int startImdex = System.Convert.ToInt32(Mathf.Floor((scrollY - minVerticalSpace - toolBarHeight)/(itemHeight)));
			// Clamping to Count keeps GetRange in range; when the start equals Count, nothing is
			// spawned.
			startImdex = Mathf.Clamp(startImdex, 0, filteredLayerItems.Count);
			int itemCountToSpawn = ((startImdex + maxItemCount) > filteredLayerItems.Count) ? filteredLayerItems.Count - startImdex : maxItemCount;
			var itemsToSpawn = filteredLayerItems.GetRange(startImdex, itemCountToSpawn);
			float placeholderY = startImdex * itemHeight;
			foreach(var item in itemsToSpawn)
			{
				// The highlight is restored by ID, because every row was just recycled.
				item.Spawn(scrollView.transform, placeholderY, selectedItemID == item.ID);
				placeholderY += itemHeight;
			}

			AdoptScrollViewHeight(filteredLayerItems.Count);
		}

		/// <summary>
		/// Filters the active layer's items as returned by LayersWindow, not the local layerItems.
		/// </summary>
		List<CategoryItem> GetFilteredItems()
		{
			List<CategoryItem> filteredLayerItems = new List<CategoryItem>();
			var currentItems = LayersWindow.Instance.GetItemsForLayer(activeLayerID);
			foreach(var _item in currentItems)
			{
				var item = _item as CategoryItemWrapper;
				if(filter.PassFilter(item))
					filteredLayerItems.Add(item);
			}
			return filteredLayerItems;
		}

		/// <summary>
		/// The holder height is min(count × 48 + 192, parent height); 3 items in a tall parent give
		/// 336. Zero items count as one, so the empty-list text keeps a row.
		/// </summary>
		void AdoptScrollViewHeight(int itemCount)
		{
			if(scrollViewHolder == null)
				return;
					
			itemCount = (itemCount == 0) ? 1 : itemCount;
			float generousHeight = itemHeight * itemCount;
			float parentHeight = parentHolder.getAbsoluteRect().height;
			float height = Mathf.Min(generousHeight + toolBarHeight, parentHeight); //it's hole area with toolBar and spaces at the start and end of scrollable region

			float areaHeight = minVerticalSpace;
			areaHeight += itemCount * itemHeight;
			scrollView.areaHeight = areaHeight > 0 ? areaHeight - 1 : 0; //magic number - don't sync scrollable region with view area to avoid scrollbar artifacts

			scrollViewHolder.setHeight(height);
		}

		string noObjectsMessage 
		{
			get 
			{
				return currentMode == Mode.ItemsView ? "No Matches Found" : "No Rooms Found";
			}
		}

		void SetEmptyMessage(string message)
		{
			if(scrollView != null)
				scrollView.NoElementsMessage = message;
		}

		/// <summary>
		/// With collisions disabled, the empty list shows the collision notice instead of the
		/// no-matches text.
		/// </summary>
		void AreCollisionsPresentChanged(bool state)
		{
			string newMessage = state ? noObjectsMessage : noCollisions;
			SetEmptyMessage(newMessage);
		}

		void SetLoadingEmptyMessage()
		{
			SetEmptyMessage(loadingMessage);
		}

		/// <summary>
		/// Runs when loading ends and after each scene load.
		/// </summary>
		void SetDefaultEmptyMessage()
		{
			string newMessage = Singleton<FeaturesHlp>.Instance.AreCollisionsPresent? noObjectsMessage : noCollisions;
			SetEmptyMessage(newMessage);
		}

		void OnSceneLoaded(string newSceneName)
		{
			SetDefaultEmptyMessage();
		}

		Mode currentMode = Mode.ItemsView;
		/// <summary>
		/// The sorting combo box is enabled only in RoomsView.
		/// </summary>
		public void SetMode(Mode mode)
		{
			currentMode = mode;
			RefreshLabel();
			if(cbSortHolder != null)
			{
				cbSortHolder.setEnabled(currentMode == Mode.RoomsView);
			} 
		}

		/// <summary>
		/// Also runs on every language change, via the subscription made in Start.
		/// </summary>
		void RefreshLabel() {
			string name = LocalizationImpl.Instance.Localize(currentMode == Mode.ItemsView ? "Objects" : "Rooms");
			windowTitle.label.text = name;
		}
	}
}
