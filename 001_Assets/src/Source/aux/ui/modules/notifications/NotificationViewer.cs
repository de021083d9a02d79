/*
 * Shows a stack of notifications that fade out on a timer and fit within a maximum height.
 * AddNotification parents a model under the container, gives it fadeTimeout seconds and an
 * increasing order, and grows the container. Every Update counts the timers down and removes
 * expired models, and closing a model removes it through its OnClose delegate. Each height change
 * is passed to NotificationHolder so the panel slides to fit. In debug builds, AltGr+N adds a test
 * viewpoint notification.
 */
using UnityEngine;
using iGUI;
using System.Collections.Generic;
using System.Linq;
using aux;
using System;

namespace notifications
{
    [RequireComponent(typeof(iGUIContainer))]
    public partial class NotificationViewer : MonoBehaviour
    {
        public float fadeTimeout = 20.0f;
        public float maxHeight = 200.0f;

        public NotificationHolder holder;
        public iGUIContainer garbage;

        private iGUIContainer notificationHolder;
        private float height;



        private List<NotificationModel> notifications;
        /// <summary>
        /// Grows by one for each accepted notification and becomes its order, so newer rows get
        /// higher orders.
        /// </summary>
        private int notificationCounter = 0;

        void Awake()
        {
            notificationHolder = GetComponent<iGUIContainer>();
            notifications = new List<NotificationModel>();

            height = 0;
        }

        void Update()
        {
            SendTestNotification();
            CheckToRemove();
        }

        void CheckToRemove()
        {
            if(notifications == null)
            {
                return;
            }
            if(notifications.Count == 0)
            {
                return;
            }
            float dt = Time.deltaTime;
            // Expired models are gathered first because removing them inside the foreach would
            // change the list being enumerated.
            var toRemove = new List<NotificationModel>();
            foreach (NotificationModel item in notifications)
            {
                item.FadeTimer -= dt;
                if (item.FadeTimer <= 0)
                {
                    toRemove.Add(item);
                }
            }
            toRemove.ForEach(RemoveNotification);
        }
        void SendTestNotification()
        {
            if (!Debug.isDebugBuild)
            {
                return;
            }
            if(UnityHelpers.AreAnyInputFieldFocused)
            {
                return;
            }
            if (!Input.GetKey(KeyCode.AltGr))
            {
                return;
            }
            if (!Input.GetKeyDown(KeyCode.N))
            {
                return;
            }
            NotificationModel newNotification = Singleton<NotificationBuilder>.Instance.BuildNewViewPointNotification("Test notification");
            AddNotification(newNotification);
        }

        public void AddNotification(NotificationModel notification)
        {
            // Contains uses NotificationModel.Equals, so a model with the same source as a listed
            // one counts as present; it is moved under garbage and is not shown.
            if (notifications.Contains(notification))
            {
                notification.SetParent(garbage.transform);
                garbage.removeElement(notification.contentHolder);
                return;
            }
            notificationCounter++;

            if (!CanAddNotification(notification))
            {
                // When the new row would not fit, the model with the least fade time left is
                // dropped first, because Min uses the FadeTimer comparison.
                var fadableNotification = notifications.Min();
                RemoveNotification(fadableNotification);
            }
            // Lets the model's Close remove it from the viewer.
            notification.OnClose += RemoveNotification;
            notification.FadeTimer = fadeTimeout;
            notification.SetParent(notificationHolder.transform);
            notification.SetOrder(notificationCounter);
            notifications.Add(notification);
            ResizeHolder(notification.contentHolder.rect.height);
        }

        public void RemoveNotification(NotificationModel notification)
        {
            // Ignores models that are not listed, so a second removal does not shrink the height
            // twice.
            if (!notifications.Contains(notification))
            {
                return;
            }
            notifications.Remove(notification);
            notificationHolder.removeElement(notification.contentHolder);
            ResizeHolder(-notification.contentHolder.rect.height);
        }

        public int ItemCount()
        {
            if (notificationHolder == null)
            {
                return 0;
            }
            return notificationHolder.itemCount;
        }

        bool CanAddNotification(NotificationModel notification)
        {
            float needHeight = notification.contentHolder.rect.height;
            // With maxHeight 200 and 150 in use, an 80-high row needs 230 and is refused, which
            // makes AddNotification evict a row.
            if (height + needHeight > maxHeight)
            {
                return false;
            }
            return true;
        }

        void ResizeHolder(float valueForResize)
        {
            // The running height is clamped to the range 0 to maxHeight before the container and
            // the holder are updated.
            height = Mathf.Clamp(height + valueForResize, 0, maxHeight);
            notificationHolder.setHeight(height);
            if (holder != null)
            {
                holder.SetVisibleHeight(height);
            }
            notificationHolder.refreshRect();
        }
    }
}
