/*
 * Project screen that hosts the sharing panel. It forwards appear and disappear to the panel and
 * mirrors the panel's request-in-progress flag into IsBackgroundTaskInProgress.
 */
using application.logic;
using aux;
using UnityEngine;
using UnityEngine.UI;
using vitro;

namespace ui5
{
    public sealed class ShareProjectScreen : EditProjectScreen
    {

        [SerializeField] UISharing sharePanel;

        public ShareProjectScreen() : base() { }

        protected override void Awake()
        {
            base.Awake();
            ScreenState = ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN;
        }

        protected override void Start()
        {
            base.Start();
            // Subscribed in Start after base.Start. From then on the screen's flag follows every
            // change the panel reports.
            sharePanel.OnIsRequestInProgressWasChanged += () => { IsBackgroundTaskInProgress = sharePanel.IsRequestInProgress; };
        }

        protected override void DidDisappear()
        {
            base.DidDisappear();
            sharePanel.ViewDidDisappear();
        }

        protected override void WillAppear()
        {
            base.WillAppear();
            sharePanel.ViewWillAppear();
        }

        protected override void Refresh()
        {
            base.Refresh();
        }

    }

}
