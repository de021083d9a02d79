/*
 * Slides the notification panel up from the bottom of the screen by the height of its content.
 * NotificationViewer reports that height through SetVisibleHeight. The collaboration admin and
 * user panel windows report their visibility, and a visible panel raises the visible bottom edge
 * by the 49-unit panel height. Both paths compute a target position and start the base Animatable
 * animation from the current rect position.
 */
using application.logic;
using aux;
using collaboration;
using ui.common;
using ui.panel;
using ui.text;
using UnityEngine;
using arci.mutex;
using iGUI;

namespace notifications
{
    public sealed class NotificationHolder : Animatable
    {

        const float adminPanelHeight = 49f;


        float VisibleYMin;
        float visibleHeight;
        NotificationViewer notificationViewer;
        bool lastAdminPanelVisibilityState; 

        public void SetVisibleHeight(float visibleHeight)
        {
            this.visibleHeight = visibleHeight;
            // Target y is the visible bottom minus the content height. With a 1080 screen and a
            // visible admin panel the bottom is 1031, so 120 of content puts the top at 911.
            TargetPosition = new Vector2(FromPosition.x, VisibleYMin - this.visibleHeight);
            Animate();
        }

        void OnAdminPanelVisibiltyChanged(bool state)
        {

            VisibleYMin = (state) ? UnityHelpers.ScreenHeight - adminPanelHeight : UnityHelpers.ScreenHeight;
            // With no items shown, the holder stays where it is, and the new bottom edge applies
            // on the next SetVisibleHeight.
            if (!notificationViewer || notificationViewer.ItemCount() <= 0)
            {
                return;
            }
            TargetPosition = new Vector2(FromPosition.x, VisibleYMin - visibleHeight);
            Animate();
            lastAdminPanelVisibilityState = state;
        }

        protected override void Awake()
        {
            base.Awake();
            onUpdateName = "updatePosition";
        }

        void Start()
        {
            notificationViewer = GetComponentInChildren<NotificationViewer>();
            // Starts with its top at the screen height, so nothing shows until content gives it
            // height.
            Holder.setPosition(new Vector2(.5f, UnityHelpers.ScreenHeight));
            Holder.refreshRect();
            VisibleYMin = UnityHelpers.ScreenHeight;
            Singleton<iGUICollaborationAdminPanelWindow>.Instance.onVisibilityChanged += OnAdminPanelVisibiltyChanged;
            Singleton<iGUICollaborationUserPanelWindow>.Instance.onVisibilityChanged += OnAdminPanelVisibiltyChanged;
        }

        void OnResolutionChange(ResolutionChange eventobject)
        {
            // Reapplies the last recorded panel state so that the bottom edge follows the new
            // screen height.
            OnAdminPanelVisibiltyChanged(lastAdminPanelVisibilityState);
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }

        Vector2 FromPosition
        {
            get { return Holder.rect.position; }
        }

        Vector2 TargetPosition
        {
            get;
            set;
        }


        protected override object From
        {
            get { return FromPosition; }
        }


        protected override object Target
        {
            get { return TargetPosition; }
        }

        protected override void SetFrom()
        {
            Holder.updatePosition(FromPosition);
        }

        protected override void SetTarget()
        {
            Holder.setPosition(TargetPosition);
        }
    }
}
