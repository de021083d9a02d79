/*
 * Enables or disables its iGUI element per platform from four inspector flags. This happens at
 * Start in play mode and on every inspector change through OnValidate. Editors count as their
 * desktop platform, and any platform not listed stays enabled.
 */
using UnityEngine;
using iGUI;

namespace ui.common
{
	[RequireComponent(typeof(iGUI.iGUIElement))]
		public sealed class ui3DisableAreaForPlatform : MonoBehaviour
	{
		private iGUIElement holder;
		
		[SerializeField]
		private bool isEnableddOnWindows = true;
		[SerializeField]
		private bool isEnabledOnOSX = true;
		[SerializeField]
		private bool isEnabledOnIOS = true;
		[SerializeField]
		private bool isEnabledOnAndroid = true;
		
		private bool IsEnabledOnCurrentPlatform
		{
			get
			{
				switch (Application.platform)
				{
					// Windows and macOS editors use the player flags, so the editor previews the
					// desktop setting.
					case RuntimePlatform.WindowsEditor:
					case RuntimePlatform.WindowsPlayer:
						return isEnableddOnWindows;
					
					case RuntimePlatform.OSXEditor:
					case RuntimePlatform.OSXPlayer:
						return isEnabledOnOSX;

					case RuntimePlatform.IPhonePlayer:
						return isEnabledOnIOS;
						
					case RuntimePlatform.Android:
						return isEnabledOnAndroid;
				}
				return true;
			}
		}
		
		private void Start()
		{
			holder = GetComponent<iGUIElement>();
			holder.enabled = IsEnabledOnCurrentPlatform;
		}
		
		private void OnValidate()
		{
			holder = GetComponent<iGUIElement>();
			holder.setEnabled(IsEnabledOnCurrentPlatform);
		}
	}
}
