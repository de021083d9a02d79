/*
 * Keeps an Element showing the account avatar image and a tooltip with the current user's full
 * name, or a localized log-in prompt when nobody is signed in. It can also drive a toggle that
 * shows whether the connection is online. Awake caches the Element before Start and the event
 * handlers use it.
 */
using UnityEngine;
using ui.common;
using vim;
using services;
using aux;

namespace ui.common {
				     [RequireComponent(typeof(common.Element))]
	public sealed class AvatarUpdater : MonoBehaviour {
		[SerializeField]	ToggleButton onlineIndicator;
		
		Element avatar;
		void Awake() {
			avatar = GetComponent<common.Element>();
		}
	
		void Start() {
			UpdateAvatar(Singleton<AccountController>.Instance.Avatar);
			amazon.lib.Web.OnConnectionChanged += HandleOnConnectionChanged;
			if (onlineIndicator != null)
				HandleOnConnectionChanged(amazon.lib.Web.LastConnected);
			aux.Singleton<RevisionControl>.Instance.TicketChanged += ticket => HandleOnUserChanged();
			HandleOnUserChanged();
		}

		void HandleOnUserChanged() {
			if (UserInfo.CurrentUser == null)
				avatar.Tooltip = Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Localize("Log In", avatar.FullName);
			else
				avatar.Tooltip = UserInfo.CurrentUser.FullName;
		}
		void HandleOnConnectionChanged (bool online) {
			if (onlineIndicator != null)
				onlineIndicator.CurrentState = online? 1 : 0;
		}
		/// <summary>
		/// Subscribes only while enabled. OnDisable removes the same handler, so a disabled avatar
		/// gets no image updates.
		/// </summary>
		void OnEnable(){
			if (Singleton<AccountController>.Instance != null)
				Singleton<AccountController>.Instance.AvatarWasChanged += UpdateAvatar;
		}
		

		void OnDisable(){
			if (Singleton<AccountController>.Instance != null)
				Singleton<AccountController>.Instance.AvatarWasChanged -= UpdateAvatar;
		}
		/// <summary>
		/// Releases the old image in TextureCache before replacing it, then registers the new one,
		/// so each image the element holds is registered once. A Texture that is not a Texture2D
		/// becomes null, and nothing is registered for it.
		/// </summary>
		void UpdateAvatar(Texture image){
			if (avatar.Image != null)
				TextureCache.UnUse(avatar.Image);
			avatar.Image = image as Texture2D;
			if (avatar.Image != null)
				TextureCache.Use(avatar.Image);
		}
	}
}
