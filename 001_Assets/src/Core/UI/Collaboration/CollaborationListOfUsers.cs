/*
 * Maintains the scrolling list of collaboration users. Every CollaborationUserElement2 is kept in
 * userElements and is parented either under the scroll view, when it passes the filter, or under
 * filteredElementsHolder, when it is hidden. Network events add, remove or re-filter items. Losing
 * the connection clears the list, and reconnecting rebuilds it through a ListOfUsersBuilder
 * coroutine, which also runs when the holder is enabled while the builder is dirty. ArrangeItems
 * stacks the visible rows, sizes the scroll area and holder, and updates the online count.
 * UpdateEmptyMessage chooses the text shown when nothing is visible.
 */
using UnityEngine;
using aux;
using System.Collections.Generic;
using amazon.lib.Notifier;
using amazon.lib;
using System;
using ui;
using iGUI;
using ui.common;
using ui.screens;

namespace collaboration
{
    [RequireComponent(typeof(ListOfUsersBuilder))]
    [RequireComponent(typeof(iGUIElement))]
    public class CollaborationListOfUsers : PanelChild
    {
        /// <summary>
        /// Extra height added to the rows when the holder is sized, and the fixed vertical spacing
        /// per row.
        /// </summary>
        const float toolBarHeight = 144;
        const float itemHeight = 47;

		public Element closeWindowButton;
        public iGUIScrollViewExtented scrollView;

        public Element AddAll;
		public Element onlineUserCount;

        public iGUIElement scrollViewHolder;

        iGUIElement parentHolder;
        iGUIElement holder;

        [SerializeField] private SimpleFilterViewImpl objectsFilterView;
        public Component filteredElementsHolder;

        ListOfUsersBuilder listBuilder;

        /// <summary>
        /// Holds every element, visible or filtered out; FindItem searches here.
        /// </summary>
        List<CollaborationUserElement2> userElements = new List<CollaborationUserElement2>();

        FilterImpl<CollaborationUserElement2> filter = new FilterImpl<CollaborationUserElement2>();

        /// <summary>
        /// Mirrors the holder's enabled state; setting the current value does nothing.
        /// </summary>
        public override bool Visible{
            get{ return holder.enabled; }
            set{
                if (Visible == value)
                    return;                
                    holder.setEnabled(value);
            }
        }

        /// <summary>
        /// oldParrent is the element's own transform, so the final assignment moves the element
        /// itself under the scroll view or the hidden holder.
        /// </summary>
        void OnFilterChanged(){
            foreach (CollaborationUserElement2 element in userElements){
                Transform oldParrent = element.transform;
                Transform newParent;
                if (filter.PassFilter(element)){                    
                    Transform item_Parent = scrollView.transform;
                    element.transform.parent = item_Parent;
                    newParent = item_Parent;
                }else{
                    newParent = filteredElementsHolder.transform;
                }
                oldParrent.parent = newParent;
            }
            scrollView.refreshRect();
            ArrangeItems();
        }

        void Start()
        {
			Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += UpdateEmptyMessage;
        }

        protected override void Awake()
        {
            base.Awake();
            holder = GetComponent<iGUIElement>();
            listBuilder = GetComponent<ListOfUsersBuilder>();
            // The parent container's height caps the list height in ArrangeItems.
            parentHolder = gameObject.transform.parent.GetComponent<iGUIContainer>();


            if (AddAll != null)
            {
                AddAll.clickCallback += OnAddAll;
            }           

            // Rebuilds only when the builder is dirty. The list is cleared first so rebuilt items
            // are not added twice.
            holder.enableCallback += (iGUIElement element) =>
            {
                if (!listBuilder.Dirty) return;
                                
				ClearList();
				StartCoroutine(listBuilder.BuildList(AddItem, ArrangeItems));
            };

            Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += AddUser;
            Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += RemoveUser;
            Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates += UserStateChanged;
            vim.Marker.api.OnTeamChanged += UpdateEmptyMessage;

            amazon.lib.Web.OnConnectionChanged += OnWebConnectionChanged;
            if (Singleton<NetworkControl>.Instance.Client != null)
            {
                Singleton<NetworkControl>.Instance.Client.OnRoomReadyLost += OnRoomReadyLost;
            }
            Singleton<SceneLoader>.Instance.SceneLoaded += OnSceneLoaded;

            if (objectsFilterView != null)
            {
                filter.ConnectRequest(new WatchersFilterRequest(objectsFilterView));
                filter.OnFilterChanged += OnFilterChanged;
            }

			if (closeWindowButton != null) {
				closeWindowButton.clickCallback += OnClose;
			}
        }

        /// <summary>
        /// Losing the room is handled like a disconnect: the list is cleared and not rebuilt.
        /// </summary>
        private void OnRoomReadyLost()
        {
            OnWebConnectionChanged(false);
        }

        /// <summary>
        /// Any connection change clears the list; only a connection that is now up starts a
        /// rebuild.
        /// </summary>
        private void OnWebConnectionChanged(bool state)
        {
            ClearList();
            if (state)
            {
                StartCoroutine(listBuilder.BuildList(AddItem, ArrangeItems));
            }
        }

        public override void Minimize()
        {
            
        }

        public override void Open()
        {
            
        }

        /// <summary>
        /// Empties the filter text, then notifies listeners through FireClosed.
        /// </summary>
        void OnClose()
        {

            if (objectsFilterView != null)
                objectsFilterView.TextField.Value = string.Empty;
            FireClosed();
        }

        /// <summary>
        /// Sends a join request to every element, including those the filter hides.
        /// </summary>
        void OnAddAll()
        {
            foreach (CollaborationUserElement2 element in userElements)
            {
                element.SendRequestToJoin();
            }
        }

        /// <summary>
        /// Ignores users whose id is already listed. The builder decides whether the user is valid
        /// and calls AddItem, and only then are rows rearranged and the message refreshed.
        /// </summary>
        void AddUser(NetworkUser user)
        {
            UnityEngine.Debug.Log(string.Format("User {0} State {1}", user.FirstName, user.CameraShare_State));

            CollaborationUserElement2 elem = FindItem(user.UserId);

            if (elem != null)
                return;

            bool validUser = listBuilder.AddUser(user, AddItem);
            if (!validUser)
                return;                        
            ArrangeItems();
            UpdateEmptyMessage();
        }

        /// <summary>
        /// When the user's item is found, it is removed and the empty message is refreshed.
        /// </summary>
        void RemoveUser(NetworkUser user)
        {
            if (user == null)
                return;

            CollaborationUserElement2 elem = FindItem(user.UserId);

            if (elem == null)
            {
                userElements.Remove(elem);
            }
            else
            {
                RemoveItem(elem);

                UpdateEmptyMessage();
            }
        }

        /// <summary>
        /// Re-applies the filter after a state sync. An element moving into the scroll view raises
        /// an "online" notification; moving out is silent.
        /// </summary>
        void UserStateChanged()
        {
            foreach (CollaborationUserElement2 element in userElements)
            {
                bool newState = filter.PassFilter(element);

                if (newState)
                {
                    if (element.transform.parent != scrollView.transform)
                    {
                        element.transform.parent = scrollView.transform;

                        NotificationModel notify = Singleton<NotificationBuilder>.Instance.BuildUserOnlineNotification(element.person);
                        Singleton<notifications.NotificationViewer>.Instance.AddNotification(notify);
                    }
                }
                else
                {
                    if (element.transform.parent != filteredElementsHolder.transform)
                        element.transform.parent = filteredElementsHolder.transform;
                }
            }
            ArrangeItems();
            UpdateEmptyMessage();
        }

        /// <summary>
        /// Places the item exactly as OnFilterChanged does, records it, and stretches it to the
        /// scroll view's width.
        /// </summary>
        void AddItem(CollaborationUserElement2 item)
        {
            if (item == null || scrollView == null)
                return;

            Transform oldParrent = item.transform;
            Transform newParent;
            if (filter.PassFilter(item))
            {
                Transform item_Parent = scrollView.transform;
                item.transform.parent = item_Parent;
                newParent = item_Parent;
            }
            else
            {
                newParent = filteredElementsHolder.transform;
            }
            oldParrent.parent = newParent;
            userElements.Add(item);

            item.Holder.setWidth(scrollView.getAbsoluteRect().width);
        }

        /// <summary>
        /// Removes the holder from the scroll view and the item from the list. Only items outside
        /// the filter have their game object destroyed here.
        /// </summary>
        void RemoveItem(CollaborationUserElement2 item)
        {
            if (item == null || scrollView == null)
                return;

            scrollView.removeElement(item.Holder);
            userElements.Remove(item);

            if (!filter.PassFilter(item))
            {
                DestroyImmediate(item.gameObject);
            }
            ArrangeItems();
        }

        /// <summary>
        /// Refreshes the message first, then returns early when both the scroll view and the list
        /// are already empty. Items excluded by the filter sit outside the scroll view, so they are
        /// destroyed explicitly.
        /// </summary>
        void ClearList()
        {
            UpdateEmptyMessage();
            if (scrollView == null || (scrollView.itemCount == 0 && userElements.Count == 0))
                return;

            scrollView.removeAll();
            List<CollaborationUserElement2> excludedItems = filter.ExcludeFilter(userElements);
            foreach (CollaborationUserElement2 user in excludedItems)
            {
                DestroyImmediate(user.gameObject);
            }
            userElements.Clear();
        }

        /// <summary>
        /// Linear search with a case-insensitive ordinal id match; an empty or null id returns
        /// null.
        /// </summary>
        public CollaborationUserElement2 FindItem(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            foreach (CollaborationUserElement2 user in userElements)
            {
                var elem = user.GetComponent<CollaborationUserElement2>();

                if (elem == null)
                    continue;

                if (elem.id.Equals(id, StringComparison.OrdinalIgnoreCase))
                {
                    return elem;
                }
            }

            return null;
        }

        /// <summary>
        /// Counts only scroll view items, so hidden users are excluded. With 3 items the y values
        /// are 0, 47 and 94, and _height is 141. The area height becomes 140, and the holder height
        /// is min(141 + 144, parent height). The scroll position jumps to the bottom when the area
        /// is taller than the view.
        /// </summary>
        void ArrangeItems()
        {
            scrollView.refreshRect();
            UpdateUserCount(scrollView.items.Length);

            if (scrollView.itemCount == 0)
                return;

            Rect rect = scrollView.getAbsoluteRect();
            float _height = 0;

            foreach (iGUIElement elem in scrollView.items)
            {
                elem.setY(_height);
                _height += itemHeight;
            }

            int numItems = scrollView.items.Length == 0 ? 1 : scrollView.items.Length;
            float itemRectHeight = (itemHeight) * numItems;
            float parentHeight = parentHolder.getAbsoluteRect().height;
            float maxHeight = Mathf.Min(itemRectHeight + toolBarHeight, parentHeight);

            scrollView.areaHeight = _height > 0 ? _height - 1 : 0;
            scrollView.scrollPosition.y = scrollView.areaHeight > rect.height ? scrollView.areaHeight - rect.height : 0;

            scrollViewHolder.setHeight(maxHeight);
        }

        void UpdateUserCount(int userCount)
        {
	        if (onlineUserCount != null)
		        onlineUserCount.label.text = string.Format(UserText.OnlineUserCount, userCount);
        }

        void SetEmptyMessage(string message)
        {
            if (scrollView != null)
                scrollView.NoElementsMessage = message;
        }

		/// <summary>
		/// Checks run in order: users present means the filter hides everyone; a client that is not
		/// ready means no connection; a failed team query falls back to "no matches"; a team of one
		/// (the local user) means nobody was invited; otherwise everyone is offline.
		/// </summary>
		void UpdateEmptyMessage()
		{
			int count = Singleton<NumberOfUsersInCameraShareRoom>.Instance.UserCount;
			if (count > 0)
			{
				SetEmptyMessage(UserText.noMatchesMessage);
			}
			else if(!Singleton<NetworkControl>.Instance.Client.IsReady)
			{
				SetEmptyMessage(UserText.noConnectionToServiceMessage);
			}
			else
			{ // Client ready, collaboration room connected
				List<vib.Project.TeamUser> allParticipants;
				vim.Marker.api.GetTeam(out allParticipants);

				if(allParticipants == null)
				{
					// Error processing web request
					SetEmptyMessage(UserText.noMatchesMessage);
				}
				else if(allParticipants.Count <= 1) // Local user is in Team list
				{
					SetEmptyMessage(UserText.nobodyInvitedMessage);
				}
				else
				{
					SetEmptyMessage(UserText.everyoneOfflineMessage);
				}
			}

		}

        /// <summary>
        /// Each scene load refreshes the empty message.
        /// </summary>
        private void OnSceneLoaded(string newSceneName)
        {
            UpdateEmptyMessage();
        }
    }
}
