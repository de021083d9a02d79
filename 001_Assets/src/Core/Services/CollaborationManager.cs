/*
 * Turns camera-share events raised by the network client into UI and screen changes. Start
 * subscribes to join and swap requests, changes in the local user's state, and users joining or
 * leaving. The handlers then update the bottom panel, the main toolbar, notifications and the
 * current screen through FeaturesController. At most one join request is pending at a time. A
 * request that arrives while the progress screen is current waits until the progress animation
 * finishes, and only then is the user asked to confirm it.
 */
using System.Linq;
using UnityEngine;
using aux;
using amazon.lib;
using amazon.lib.Notifier;
using ui.screens;
using application.logic;


namespace collaboration
{
	public class CollaborationManager : MonoBehaviour
	{
		/// <summary>
		/// True when the local user's camera-share state is Admin.
		/// </summary>
		public static bool LocalUserIsAdmin
		{
			get
			{
				return Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_State ==
					NetworkUser.CameraShareState.Admin;
			}
		}

		/// <summary>
		/// Master whose join request has not been answered yet; the dialog callback clears it after
		/// any answer.
		/// </summary>
		NetworkUser lastJoinRequestMaster = null;
		/// <summary>
		/// Set when a join request arrived during the progress screen; it is consumed by
		/// ProgressAnimationFinished.
		/// </summary>
		bool askConfirmation = false;

		void Start()
		{
			Singleton<NetworkControl>.Instance.Client.CameraShare_RequestJoin += ProcessRequestToJoin;
			Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State += ProcessLocalUserChangingState;
			Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += UpdateAccessibility;
			Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += UpdateAccessibility;
			Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += UserQuitTheSession;
			Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap += SwapRequest;
			// A second subscriber to the same event that runs after ProcessLocalUserChangingState.
			// It disables the toolbar only in the User (observer) state.
			Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State += (NetworkUser.CameraShareState state) => 
			{
				UpdateMainToolbarAccessibility(state != NetworkUser.CameraShareState.User);
			};

			Singleton<ProgressScreenController>.Instance.AnimationFinished += ProgressAnimationFinished;
		}


		/// <summary>
		/// hasMaster is true when the requester and the local user are in one session: the
		/// requester is the local master, the local user is the requester's master, or both follow
		/// the same non-null master. The admin panel flag is set only in that case, but the
		/// notification is added for every request.
		/// </summary>
		private void SwapRequest(NetworkUser user)
		{
			if (user == null)
				return;

            var localUser = Singleton<NetworkControl>.Instance.Client.LocalUser;
            var localMaster = localUser.CameraShare_Master;
            var masterOfRequester = user.CameraShare_Master;
            var hasMaster = localMaster == user || localUser == masterOfRequester ||
                            (masterOfRequester != null && localMaster == masterOfRequester);
			if (user.CameraShare_SwapRequest && hasMaster)
			{
				Singleton<iGUICollaborationAdminPanelWindow>.Instance.SetRequestControlStatus(true);
			}

			NotificationModel notification = Singleton<NotificationBuilder>.Instance.BuildRequestControlNotification(user);
			Singleton<notifications.NotificationViewer>.Instance.AddNotification(notification);
		}

		private void ProcessRequestToJoin(NetworkUser master)
		{
			if (master == null)
				return;

			// A newer request cancels the earlier unanswered one, so the server never sees two
			// pending answers.
			if (lastJoinRequestMaster != null)
			{
				Singleton<NetworkControl>.Instance.Client.OpCameraShare_Answer_Join_Cancel(lastJoinRequestMaster);
			}
			lastJoinRequestMaster = master;

			DebugConsole.Log("Recieve request to join from: {0} {1}", master.FirstName, master.LastName);
			if(Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.PROGRESS_SCREEN)
			{
				askConfirmation = true;
				return;
			}
			
			AskConfirmationToJoin(master);
		}

		/// <summary>
		/// Shows the stored request whether or not the animation had errors.
		/// </summary>
		void ProgressAnimationFinished(bool hasErrors)
		{
			if(askConfirmation == false)
				return;

			AskConfirmationToJoin(lastJoinRequestMaster);
			askConfirmation = false;
		}

		private void AskConfirmationToJoin(NetworkUser master)
		{
			// On OK, the scene is loaded only if switching to the observer screen is allowed. Once
			// it is loaded, layer transparency is reset and stored, and the client joins the
			// master. A disallowed switch or a refusal sends a cancel. The captured master is used
			// here, not the field.
			Singleton<MessageBoxWindow>.Instance.ShowConfirmation(string.Format(UserText.CollaborationRequestTojoin, master.FirstName, master.LastName),
				(bool ok) =>
					{
						if (ok)
						{
							bool isValidTransaction = Singleton<FeaturesController>.Instance.IsChangeValid(ScreensEnum.OBSERVER_SCREEN);

							if (isValidTransaction)
							{
								System.Action<bool> callBack = (bool isLoaded) =>
								{
									if (isLoaded)
									{
										Singleton<LayersTable>.Instance.ResetTransparency();
										Singleton<LayersTable>.Instance.StoreTransparency();

										Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);
									}
								};

								SceneScreen.LoadTheSceneIfNotLoaded(callBack);
							}
							else
							{
								Singleton<NetworkControl>.Instance.Client.OpCameraShare_Answer_Join_Cancel(master);
							}

						}
						else
						{
							Singleton<NetworkControl>.Instance.Client.OpCameraShare_Answer_Join_Cancel(master);
						}

						lastJoinRequestMaster = null;
					});
		}

		/// <summary>
		/// Users made up only of editor players, and users absent from the list, produce no
		/// notification. If the leaving user was the local master while the observer screen is
		/// current, the screen reverts.
		/// </summary>
		private void UserQuitTheSession(NetworkUser user)
		{
			if (IsEditorUser(user))
				return;
			CollaborationUserElement2 elem = Singleton<CollaborationListOfUsers>.Instance.FindItem(user.UserId);

			if (elem == null)
				return;

			NotificationModel notification = Singleton<NotificationBuilder>.Instance.BuildUserQuitSessionNotification(user);
			Singleton<notifications.NotificationViewer>.Instance.AddNotification(notification);

            var localMaster = Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_Master;
            if (localMaster == user)
			{
				if(Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.OBSERVER_SCREEN)
					Singleton<FeaturesController>.Instance.RevertState();				
			}
		}

		private void ProcessLocalUserChangingState(NetworkUser.CameraShareState state)
		{
			// The Admin state shows the admin window; every other state first empties the panel.
			Singleton<BottomPanel>.Instance.Child = state == NetworkUser.CameraShareState.Admin ? Singleton<iGUICollaborationAdminPanelWindow>.Instance : null;

			if (state == NetworkUser.CameraShareState.User)
			{
				// A User without a master keeps the empty panel and stays on the current screen.
				if(Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_Master == null)
					return;

				Singleton<BottomPanel>.Instance.Child = Singleton<iGUICollaborationUserPanelWindow>.Instance;
				Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.OBSERVER_SCREEN;
			}	
		}


		/// <summary>
		/// Reacts only to joins and departures of the local user, hiding both collaboration panels.
		/// </summary>
		private void UpdateAccessibility(NetworkUser user)
		{
			if (!user.IsLocal)
				return;

			Singleton<iGUICollaborationAdminPanelWindow>.Instance.Visible = false;
			Singleton<iGUICollaborationUserPanelWindow>.Instance.Visible = false;
		}

		private void UpdateMainToolbarAccessibility(bool accessible)
		{
			Singleton<MainToolbar>.Instance.GetComponent<iGUI.iGUIElement>().setEnabled(accessible);
		}

		/// <summary>
		/// Shows the user panel only if changing to the observer screen succeeds, and returns
		/// whether it did.
		/// </summary>
		private bool ResetUI()
		{
			bool isValidTransaction = Singleton<FeaturesController>.Instance.ChangeCurrentState(ScreensEnum.OBSERVER_SCREEN);

			if (isValidTransaction == false)
				return false;

			Singleton<BottomPanel>.Instance.Child = Singleton<iGUICollaborationUserPanelWindow>.Instance;
			return true;
		}

		/// <summary>
		/// True only when the user has at least one player and all of them are editors; an empty
		/// player set gives false.
		/// </summary>
		public bool IsEditorUser(NetworkUser user)
		{
			bool editorFounded = false;
			bool otherPlayerFounded = false;

			foreach (EvvirelPlayer player in user.evvirelPlayers.Values)
			{
				if (player.IsEditor)
					editorFounded = true;
				else
					otherPlayerFounded = true;
			}

			return editorFounded && !otherPlayerFounded;
		}

	}
}
