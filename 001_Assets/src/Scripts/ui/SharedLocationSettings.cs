/*
 * Lets the user pick a folder, converts it to a shared network path, and stores it for new
 * projects. A browse or load sets SharedLocationPath, which starts a coroutine that passes the
 * folder to ValidateUNC. ValidateUNC converts the path through the connected service, or returns
 * it unchanged. A result that is not a network path is logged and dropped. An accepted result
 * updates the internal path, which fires OnSharedLocationPathWasChanged and Refresh. OK saves the
 * path to PlayerPrefs and raises OnSharedLocationPathAccepted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DorviLin;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	/// <summary>
	/// Focus on upload local project to the cloud.
	/// For some reasons we need to convert the folder path to the shared network path.
	/// </summary>
	public sealed class SharedLocationSettings : MonoBehaviour
	{
		/// <summary>
		/// PlayerPrefs key under which the accepted path is saved and read back in Awake.
		/// </summary>
		public const string NewProjectSharedLocationPathKey = "NewProjectSharedLocationPathKey";
		#region Inspector
		[SerializeField]
		private Button closeButton;
		[SerializeField]
		private Text pathToSharedLocationFolder;
		[SerializeField]
		private Button browseButton;
		[SerializeField]
		private Button okButton;
		[SerializeField]
		private Button cancelButton;
		[SerializeField]
		private Text message;
		#endregion

		public event Action<bool> OnVisibleWasChanged;
		#region Properties
		public string Message
		{
			get { return message.text; }
			set { message.text = value; }
		}

		public bool Visible
		{
			get { return gameObject.activeSelf; }
			// Acts only on a real change; showing the panel clears the old message and redraws the
			// path and OK state before listeners get the new value.
			set
			{
				if (gameObject.activeSelf == value)
				{
					return;
				}

				gameObject.SetActive(value);

				if (Visible)
				{
					Message = string.Empty;
					Refresh();
				}

				if (OnVisibleWasChanged != null)
				{
					OnVisibleWasChanged.Invoke(Visible);
				}
			}
		}

		public string SharedLocationPath
		{
			get { return SharedLocationPathInternal; }
			// Compares with the last validated path, not a pending one; a running validation is
			// stopped so only the newest request can set the path.
			private set
			{
				if (SharedLocationPathInternal == value)
				{
					return;
				}

				if (routine != null)
				{
					StopCoroutine(routine);
				}

				var crtn = UpdatePathToSharedLocationFolder(value);
				routine = StartCoroutine(crtn);
			}
		}
		#endregion

		private string _sharedLocationPath;
		/// <summary>
		/// Backing setter for validated values; the change callback fires only when the stored
		/// string actually differs.
		/// </summary>
		private string SharedLocationPathInternal
		{
			get { return _sharedLocationPath; }
			set
			{
				if (_sharedLocationPath == value)
				{
					return;
				}
				_sharedLocationPath = value;

				if (OnSharedLocationPathWasChanged != null)
				{
					OnSharedLocationPathWasChanged.Invoke();
				}
			}
		}

		/// <summary>
		/// Coroutine currently validating a path, or null when idle.
		/// </summary>
		private Coroutine routine;

		public Action OnSharedLocationPathWasChanged;
		public Action OnSharedLocationPathAccepted;

		#region Unity Methods
		private void Awake()
		{
			cancelButton.onClick.AddListener(HandleCancelClick);
			closeButton.onClick.AddListener(HandleCancelClick);
			okButton.onClick.AddListener(HandleOkClick);
			browseButton.onClick.AddListener(HandleBrowseClick);

			OnSharedLocationPathWasChanged += Refresh;

			// PlayerPrefs.GetString returns an empty string when nothing is saved; empty differs
			// from the initial null, so validation still runs and ends in Refresh.
			SharedLocationPath = PlayerPrefs.GetString(NewProjectSharedLocationPathKey);
		}
		#endregion

		#region Event Handlers
		private void HandleCancelClick()
		{
			Visible = false;
		}

		private IEnumerator UpdatePathToSharedLocationFolder(string value)
		{
			Message = string.Empty;

			// Waiting one frame before validating lets a newer request stop this coroutine first.
			yield return new WaitForEndOfFrame();

			bool isDone = false;

			Action<string> answer = (unc) =>
			{
				// A UNC path starts with two backslashes; a non-empty answer without them is
				// logged and the previous path is kept, while an empty answer clears the path.
				if (!string.IsNullOrEmpty(unc) && !unc.StartsWith("\\\\"))
				{
					var msg = string.Format(aux.UserText.DirectoryIsNotANetworkPath, value);
					aux.Trace.Error(msg);
				}
				else
				{
					SharedLocationPathInternal = unc;
				}

				isDone = true;
			};

			ValidateUNC(value, answer);

			// Polls each frame until the validation callback runs, however many frames the service
			// takes.
			while (!isDone)
			{
				yield return new WaitForEndOfFrame();
			}

			routine = null;
		}

		private void HandleOkClick()
		{
			PlayerPrefs.SetString(NewProjectSharedLocationPathKey, SharedLocationPath);
			PlayerPrefs.Save();
			Visible = false;

			if (OnSharedLocationPathAccepted != null)
			{
				OnSharedLocationPathAccepted.Invoke();
			}
		}
		#endregion
		private void Refresh()
		{
			pathToSharedLocationFolder.text = SharedLocationPath;
			// OK stays disabled while no path is stored, so an empty path is never saved.
			okButton.interactable = !string.IsNullOrEmpty(SharedLocationPath);
		}

		private void HandleBrowseClick()
		{
			Action<bool, string> callback = (approved, path) =>
			{
				try
				{
					if (!approved)
					{
						return;
					}

					SharedLocationPath = path;
				}
				catch (Exception ex)
				{
					var errorMessage = String.Format("{0}", ex);
					aux.Trace.Error(errorMessage);
				}
			};

			// The dialog opens in the current path only when that folder exists on disk; otherwise
			// it starts from an empty directory.
			var startDir = Directory.Exists(SharedLocationPath) ? SharedLocationPath : String.Empty;
			NativeDialogs.OpenSelectFolderDialog(startDir, callback);
		}

		/// <summary>
		/// A null callback ends the call at once. An empty value, or no connected service, is
		/// answered with the value unchanged. Otherwise conversion goes to
		/// ViewerMaster.instance.ValidateUNC with the same callback.
		/// </summary>
		public static void ValidateUNC(string value, Action<string> answer)
		{
			if (answer == null)
			{
				return;
			}
			if (string.IsNullOrEmpty(value))
			{
				answer(value);
				return;
			}

			if (ServiceClient.Singleton != null && ServiceClient.Singleton.IsConnected)
			{
				ViewerMaster.instance.ValidateUNC(value, answer);
			}
			else
			{
				answer(value);
			}
		}
	}
}
