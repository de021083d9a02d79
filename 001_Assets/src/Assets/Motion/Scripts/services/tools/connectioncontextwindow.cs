/*
 * Pop-up menu for choosing the navigation mode of the SpaceWare input. It opens at the cursor when
 * the device reports one button bit and hides after any choice. Each pair of toggles writes one
 * mode into the current settings. NavigateSpaceWareModeChangeHandler is subscribed to the
 * settings' change event, and it marks only the toggles of the active mode. Awake stores holder
 * and wires the clicks and the device subscription, so Visible and Position need Awake to have
 * run. Start then syncs the toggles with the stored mode.
 */
using System;
using UnityEngine;

namespace tools {
    /// <summary>
    /// RequireComponent guarantees the iGUIElement that Awake stores in holder; Visible and
    /// Position both go through it.
    /// </summary>
    [RequireComponent(typeof(iGUI.iGUIElement))]
    public class ConnectionContextWindow : MonoBehaviour {
        /// <summary>
        /// Both buttons of each pair select the same mode; any of them may be left unassigned,
        /// since every use is null-checked.
        /// </summary>
        public iGUIToggleButtonExtented objectMode1;
        public iGUIToggleButtonExtented objectMode2;
        public iGUIToggleButtonExtented cameraMode1;
        public iGUIToggleButtonExtented cameraMode2;
        public iGUIToggleButtonExtented targetMode1;
        public iGUIToggleButtonExtented targetMode2;
        public iGUIToggleButtonExtented helicopterMode1;
        public iGUIToggleButtonExtented helicopterMode2; 

        /// <summary>
        /// This button opens the device property dialog instead of choosing a mode.
        /// </summary>
        public iGUIToggleButtonExtented properties1;

        private iGUI.iGUIElement holder;

        /// <summary>
        /// Visibility is the holder's enabled flag.
        /// </summary>
        public bool Visible { 
            get {
                return holder.enabled;
            }
            set {
                // A request to show becomes a hide when InputSpaceWare.Exist is false, e.g. true &
                // false gives false.
                value &= InputSpaceWare.Exist;
                if (value) {
                    // The move happens before the equality check, so showing an already visible
                    // window still moves it to the cursor.
                    Position = CursorPosition;
                }
                // This skips setEnabled when the state would not change.
                if (Visible == value) return;

                holder.setEnabled(value);
            }
        }

        public Vector2 Position {
            get {
                // Returns the centre of the element's absolute rectangle.
                return holder.getAbsoluteRect().center;
            }
            set {
                if (Position == value) return;
                holder.setPosition(value);
            }
        }
        /* Methods */

        void Awake() {
            this.holder = GetComponent<iGUI.iGUIElement>();
            // Device button events reach OnSpaceWareEvent from here on.
            Events.Subscribe<SpaceWareEvent>(OnSpaceWareEvent);

            if (this.objectMode1 != null) {
                // Each click stores a mode and hides the menu; the toggle states are left to
                // NavigateSpaceWareModeChangeHandler, which Start subscribes to the settings'
                // change event.
                this.objectMode1.clickCallback += (element) => {
                    SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode = settings.Navigation3dConnexionModeEnum.Object;
                    Visible = false;
                };
            }
            if (this.objectMode2 != null) {
                this.objectMode2.clickCallback += (element) => {
                    SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode = settings.Navigation3dConnexionModeEnum.Object;
                    Visible = false;
                };
            }
            if (this.cameraMode1 != null) {
                this.cameraMode1.clickCallback += (element) => {
                    SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode = settings.Navigation3dConnexionModeEnum.Camera;
                    Visible = false;
                };
            }
            if (this.cameraMode2 != null) {
                this.cameraMode2.clickCallback += (element) => {
                    SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode = settings.Navigation3dConnexionModeEnum.Camera;
                    Visible = false;
                };
            }
            if (this.targetMode1 != null) {
                this.targetMode1.clickCallback += (element) => {
                    SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode = settings.Navigation3dConnexionModeEnum.Target;
                    Visible = false;
                };
            }
            if (this.targetMode2 != null) {
                this.targetMode2.clickCallback += (element) => {
                    SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode = settings.Navigation3dConnexionModeEnum.Target;
                    Visible = false;
                };
            }
            if (this.helicopterMode1 != null) {
                this.helicopterMode1.clickCallback += (element) => {
                    SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode = settings.Navigation3dConnexionModeEnum.Helicopter;
                    Visible = false;
                };
            }
            if (this.helicopterMode2 != null) {
                this.helicopterMode2.clickCallback += (element) => {
                    SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode = settings.Navigation3dConnexionModeEnum.Helicopter;
                    Visible = false;
                };
            }

            if (this.properties1 != null) {
                this.properties1.clickCallback += (element) => {
                    // Opens the device dialog, then hides the menu like the mode choices do.
                    InputSpaceWare.ShowPropertyDialog();
                    Visible = false;
                };
            }

        }

        void Start() {
            // Start runs after Awake; subscribing and then calling the handler once makes the
            // toggles show the stored mode before any change arrives.
            SettingsService.Instance.CurrentSettings.Navigation3dConnexionModeChanged += this.NavigateSpaceWareModeChangeHandler;
            this.NavigateSpaceWareModeChangeHandler(SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode);
        }

        /* Properties */

        Vector2 CursorPosition {
            get {
                // This is the mouse position of the current IMGUI event, in GUI coordinates with
                // the origin at the top left.
                return Event.current.mousePosition;
            }
        }


        /* Event handlers */

        void NavigateSpaceWareModeChangeHandler(settings.Navigation3dConnexionModeEnum mode) {
            // Matching toggles get state 1 and all others 0; e.g. Camera sets cameraMode1 and
            // cameraMode2 to 1 and the other six to 0.
            if (objectMode1 != null) {
                objectMode1.CurrentState = mode == settings.Navigation3dConnexionModeEnum.Object ? 1 : 0;
            }
            if (objectMode2 != null) {
                objectMode2.CurrentState = mode == settings.Navigation3dConnexionModeEnum.Object ? 1 : 0;
            }
            if (targetMode1 != null) {
                targetMode1.CurrentState = mode == settings.Navigation3dConnexionModeEnum.Target ? 1 : 0;
            }
            if (targetMode2 != null) {
                targetMode2.CurrentState = mode == settings.Navigation3dConnexionModeEnum.Target ? 1 : 0;
            }
            if (cameraMode1 != null) {
                cameraMode1.CurrentState = mode == settings.Navigation3dConnexionModeEnum.Camera ? 1 : 0;
            }
            if (cameraMode2 != null) {
                cameraMode2.CurrentState = mode == settings.Navigation3dConnexionModeEnum.Camera ? 1 : 0;
            }
            if (helicopterMode1 != null) {
                helicopterMode1.CurrentState = mode == settings.Navigation3dConnexionModeEnum.Helicopter ? 1 : 0;
            }
            if (helicopterMode2 != null) {
                helicopterMode2.CurrentState = mode == settings.Navigation3dConnexionModeEnum.Helicopter ? 1 : 0;
            }
        }


        void OnSpaceWareEvent(SpaceWareEvent ev) {
            // Only bit 30 of the button mask matters, e.g. buttons = 0x40000000 shows the menu;
            // other bits are ignored, and this handler never hides it.
            if ((ev.buttons & (1 << 30)) != 0) {
                Visible = true;
            }
        }
    }   
}
