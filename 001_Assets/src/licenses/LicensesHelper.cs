/*
 * Keeps one answer to whether the current user has a usable licence. Initialize subscribes to
 * ticket changes and asks at once. Each answer goes through Set, which stores the result, logs it
 * and raises the event even when the value did not change.
 */
using System;
using System.Linq;
using UnityEngine;

namespace licenses
{
	/// <summary>
	/// Whether the logged-in user holds a valid licence: asks the cloud for his licences once initialized and
	/// each time the user changes. A licence counts while it is not frozen; no user, no answer or no such licence
	/// leaves the user without one (LastRequestResult tells why).
	/// </summary>
	public sealed class LicensesHelper : MonoBehaviour
	{
		public event Action<bool> OnDoesUserHaveAValidLicenseWasSet;

		public bool DoesUserHaveAValidLicense { get; private set; }

		public amazon.lib.Result LastRequestResult { get; private set; }

		public void Initialize()
		{
			aux.Singleton<RevisionControl>.Instance.TicketChanged += ticket => Request();
			Request();
		}

		private void Request()
		{
			// With no user the cloud is not asked, and the answer is ERROR_NO_CREDENTIALS and
			// false straight away.
			if (vim.UserInfo.CurrentUser == null)
			{
				Set(amazon.lib.Result.ERROR_NO_CREDENTIALS, false);
				return;
			}
			amazon.lib.RevisionControl.UpdateUserLicensesAsync(result =>
			{
				// The user is read again when the answer arrives, and a null user then also gives
				// false.
				var user = vim.UserInfo.CurrentUser;
				Set(result, result == amazon.lib.Result.Ok && user != null && user.GetLicenses().Any(license => !license.frozen));
			});
		}

		private void Set(amazon.lib.Result result, bool valid)
		{
			LastRequestResult = result;
			DoesUserHaveAValidLicense = valid;
			Debug.Log("Licenses: " + result + ", valid licence: " + valid);
			if (OnDoesUserHaveAValidLicenseWasSet != null)
				OnDoesUserHaveAValidLicenseWasSet(valid);
		}
	}
}
