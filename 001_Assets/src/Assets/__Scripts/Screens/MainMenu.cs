/*
 * Main menu: wires each button to a screen switch, a right-panel child or a platform action, and
 * disables features that VR does not support. Refresh recomputes which buttons are passive from
 * the loaded project, the web connection and the current user's caps. It runs whenever any of
 * these sources raises a change. A separate counter keeps the camera-share badge current. Scene
 * loads re-check whether the rooms button is usable.
 */
namespace ui.screens {
	using application.logic;
	using System.Collections;
	using UnityEngine;
	using ui.common;
	using aux;
	using iGUI;
	using vim;

	public sealed class MainMenu : MonoBehaviour {
		#region Inspector variables
		[SerializeField] Area loginButton;
		[SerializeField] Area screenShot;
		[SerializeField] Area sync;
		[SerializeField] Area rooms;
		[SerializeField] Area objects;
		[SerializeField] Area sectionCut;
		[SerializeField] ToggleButton cameraShare;
		[SerializeField] Element cameraShareNotif;
		[SerializeField] Area video;
		[SerializeField] Area browser;
		[SerializeField] Area exportToElement;
		[SerializeField] Area quit;
		[SerializeField] Area sheetsHotkey;

		[SerializeField] iGUIElement browsersContainer;
		[SerializeField] Area screenshots;
		[SerializeField] Area videotracks;
		[SerializeField] Area documents;
		[SerializeField] Area sheets;
		#endregion

		#region Monobehaviour
		void Start() {
			loginButton.container.setEnabled(false);
			screenShot.clickCallback += MakeScreenShot;
			sync.clickCallback += Sync;
			// Under VR, screenshots, section cut, sheets and the sheets hotkey are switched off at
			// start.
			if(VRManager.VRActive) {
				screenShot.container.setEnabled(false);
				sectionCut.container.setEnabled(false);
				sheets.container.setEnabled(false);
				sheetsHotkey.enabled = false;
			}
			quit.container.setEnabled(false);
			objects.clickCallback += ShowCategoriesPanel;
			rooms.clickCallback += ShowRooms;
			cameraShare.clickCallback += ShowCameraShareUsersPanel;
			// Assigned with = rather than +=, so this replaces any other handler on that callback.
			// The direct call then syncs the badge with the current count.
			Singleton<NumberOfUsersInCameraShareRoom>.Instance.UserCountChanged = UpdateCameraShareNotification;
			UpdateCameraShareNotification(Singleton<NumberOfUsersInCameraShareRoom>.Instance.UserCount);
			// Connection changes, marker permission changes, project loads and property edits all
			// funnel into Refresh.
			amazon.lib.Web.OnConnectionChanged += (bool isConnected) => {
				Refresh();
			};
			Singleton<Markers2>.Instance.OnPermissionsChanged += Refresh;
			video.clickCallback += ShowTrackerRecorder;
			browser.clickCallback += ToggleBrowsersMenu;
			quit.clickCallback += Quit;

			screenshots.clickCallback += ShowScreenshotsGallery;
			videotracks.clickCallback += ShowTracksGallery;
			documents.clickCallback += ShowDocumentsGallery;
			sheets.clickCallback += ShowSheetsGallery;
			sheetsHotkey.clickCallback += ShowSheetsGallery;

			sectionCut.clickCallback += SwitchOnSectionCut;
			exportToElement.clickCallback += this.ExportToWasClickedHandler;

			Singleton<LeftPanel>.Instance.OriginalStateChanged += (bool minimized) => {
				if (minimized) {
					browsersContainer.setEnabled(false);
				}
			};
			Singleton<ProjectOpener>.Instance.LoadedProjectChanged += (vib.Project project) => {
				Refresh();
			};
			Singleton<ProjectOpener>.Instance.OnProjectPropertiesWereChanged += (vib.Project project) => {
				Refresh();
			};
			Singleton<SceneLoader>.Instance.SceneLoaded += (string scene) => {
				int roomsLayerID = aux.Singleton<LayersTable>.Instance.GetRoomsLayerID();
				// A rooms layer ID of int.MinValue makes the rooms button passive. Any other ID
				// makes it active again on each scene load.
				rooms.passive = int.MinValue == roomsLayerID;
			};
			exportToElement.container.setEnabled(false);
		}
		#endregion

		#region Handlers
		/// <summary>
		/// No project, or a local one, makes sync and camera share passive. Sync is also passive
		/// when change operations are disabled. Camera share also needs the last web state to be
		/// connected, and a logged-in user without screen sharing caps makes it passive. When there
		/// is no current user, that check does not block it.
		/// </summary>
		void Refresh() {
			var project = Singleton<ProjectOpener>.Instance.LoadedProject;
			var exists = project != null;
			// The !exists test comes first, so project members are read only when a project is
			// loaded.
			sync.Passive = !exists || project.IsLocal || Singleton<ProjectOpener>.Instance.AllChangeOperationsDisabled();
			cameraShare.Passive = !amazon.lib.Web.LastConnected || !exists || project.IsLocal || (UserInfo.CurrentUser != null && !UserInfo.CurrentUser.Caps.ScreenSharing);
			bool prj4_isExistViewerScene = exists && project.Prj4_IsExistViewerScene();
			this.exportToElement.Passive = !prj4_isExistViewerScene;
		}

		void ShowLoginScreen() {
			Singleton<LeftPanel>.Instance.Minimized = true;
			if (!Singleton<RevisionControl>.Instance.NeedAuthorization) {
				return;
			}
			Singleton<LoginScreen>.Instance.Minimized = false;
		}

		/// <summary>
		/// The name is "Screen Shot " followed by the current time formatted with
		/// UserText.dateFormating. The button then goes passive until EnableScreenShot restores it
		/// 1.1 seconds later.
		/// </summary>
		void MakeScreenShot() {
			var dateTime = string.Format(aux.UserText.dateFormating, System.DateTime.Now);
			var name = string.Format("Screen Shot {0}", dateTime);
			Singleton<ScreenshotMaker>.Instance.SaveScreenshot(name);
			Singleton<GUIFlash>.Instance.Show();
			screenShot.Passive = true;
			this.StartCoroutine(EnableScreenShot());
		}

		IEnumerator EnableScreenShot() {
			yield return new WaitForSeconds(1.1f);
			screenShot.Passive = false;
		}

		void Sync() {
			ProjectHelper.SyncLoadedProject();
		}
		#region Section Cut
		void SwitchOnSectionCut() {
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SECTION_CUT;
		}
		void ExportToWasClickedHandler(){}
		#endregion

		void ShowRooms() {
			// Shows the rooms window in the right panel, starts its loading and switches the
			// shared items window to rooms mode. Categories follow the same steps in items mode.
			Singleton<RightPanel>.Instance.Child = Singleton<layers.RoomsWindow>.Instance;
			Singleton<layers.RoomsWindow>.Instance.StartLoadingObjects();
			Singleton<layers.LayerItemsWindow>.Instance.SetMode(layers.LayerItemsWindow.Mode.RoomsView);
			Statistics.AddStat(StatActionType.CLICKED_ON_VIEW_ROOMS, null);
		}

		void ShowCategoriesPanel() {
			Singleton<RightPanel>.Instance.Child = Singleton<layers.LayersWindow>.Instance;
			Singleton<layers.LayersWindow>.Instance.StartLoadingObjects();
			Singleton<layers.LayerItemsWindow>.Instance.SetMode(layers.LayerItemsWindow.Mode.ItemsView);
		}

		/// <summary>
		/// The toggle is in state 1 when anyone is present. The badge shows the count up to 999,
		/// "*" above it, and is empty at zero. For example, 12 shows "12" and 1500 shows "*".
		/// </summary>
		void UpdateCameraShareNotification(int num) {
			cameraShare.CurrentState = num > 0 ? 1 : 0;
			var text = num > 0 ? num.ToString() : string.Empty;
			if (num > 999) {
				text = "*";
			}
			cameraShareNotif.label.text = text;
		}

		void ShowCameraShareUsersPanel() {
			Singleton<RightPanel>.Instance.Child = Singleton<collaboration.CollaborationListOfUsers>.Instance;
		}

		void ShowTrackerRecorder() {
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.TRACK_RECORDER_SCREEN;
		}

		void ToggleBrowsersMenu() {
		}

		void ShowScreenshotsGallery() {
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCREENSHOTS_GALLERY_SCREEN;
		}

		void ShowTracksGallery() {
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.TRACKS_GALLERY_SCREEN;
		}

		void ShowDocumentsGallery() {
			// The documents gallery opens only while markers are enabled. Otherwise Markers2 shows
			// its locked message.
			if (Singleton<Markers2>.Instance.IsMarkersEnabled()) {
				Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.ATTACHMENTS_GALLERY_SCREEN;
			} else {
				Singleton<Markers2>.Instance.ShowAttachmentsLockedMessage();
			}

		}

		void ShowSheetsGallery() {
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
		}
		#endregion

		void Quit() {
			// The left panel is minimized before the platform is asked to quit.
			Singleton<LeftPanel>.Instance.Minimized = true;
			Platform.Quit();
		}
	}
}
