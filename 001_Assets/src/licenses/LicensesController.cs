/*
 * Ties a LicensesModel to two optional views: a Dropdown and the parent FilteredScrollPickLicense.
 * Initialize wires everything: a ticket change empties the model and asks the cloud again, and
 * picks in either view become Model.Select calls. Answers reach the model through Set, which
 * raises OnModelWasChanges. RefreshView, which copies the model back into both views, is not
 * called from here, so a listener on the model has to call it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using vim;

namespace licenses
{
	/// <summary>
	/// The licences of the logged-in user that a new project can be made under (NewProjectScreen): asks the cloud
	/// for them, keeps the chosen one, and lists them in its dropdown and in the screen's licence list (the
	/// FilteredScrollPickLicense the screen requires: its box shows the chosen one, its rows pick one, its field filters them).
	/// </summary>
	public sealed class LicensesController : MonoBehaviour
	{
		[SerializeField]
		private Dropdown licensesDropdown;

		private FilteredScrollPickLicense licensesList;

		public LicensesModel Model { get; private set; } = new LicensesModel();

		public void Initialize()
		{
			// The old list is cleared at once, so nothing from the previous ticket stays
			// selectable while the new request runs.
			aux.Singleton<RevisionControl>.Instance.TicketChanged += ticket => { ResetModel(); RefreshModel(); };
			if (licensesDropdown != null)
				licensesDropdown.onValueChanged.AddListener(index => Model.Select(index));
			licensesList = GetComponentInParent<FilteredScrollPickLicense>();
			if (licensesList != null)
			{
				// Views are matched to the model by licence id. A pick whose id is not listed
				// gives index -1, which Select ignores.
				licensesList.OnSelectedChanged += picked => { if (picked != null) Model.Select(Model.Licenses.FindIndex(license => license.id == picked.license.id)); };
				licensesList.Init();
			}
		}

		public void ResetModel()
		{
			Model.Set(new List<UserInfo.License>());
		}

		/// <summary>Asks the cloud for the user's licences again; the model changes with the answer.</summary>
		public void RefreshModel()
		{
			Model.RequestWasSend();
			amazon.lib.RevisionControl.UpdateUserLicensesAsync(result =>
			{
				var user = UserInfo.CurrentUser;
				// Only an Ok answer with a logged-in user fills the list, and frozen licences are
				// left out. Any other answer leaves an empty list and no current licence.
				Model.Set(result == amazon.lib.Result.Ok && user != null
					? user.GetLicenses().Where(license => !license.frozen).ToList()
					: new List<UserInfo.License>());
			});
		}

		public void RefreshView()
		{
			if (licensesList != null)
			{
				licensesList.Refresh(Model.Licenses);
				if (Model.CurrentLicense != null)
					licensesList.Select(Model.CurrentLicense, true);
			}
			if (licensesDropdown == null)
				return;
			licensesDropdown.ClearOptions();
			licensesDropdown.AddOptions(Model.Licenses.Select(license => license.name).ToList());
			// IndexOf gives -1 when there is no current licence, and Max clamps that to 0.
			// Example: three licences with the second chosen sets value 1.
			licensesDropdown.value = Math.Max(0, Model.Licenses.IndexOf(Model.CurrentLicense));
		}
	}

	/// <summary>The user's valid licences and the one chosen (the first, until another is picked).</summary>
	public sealed class LicensesModel
	{
		public event Action OnRequestWasSend;
		public event Action OnModelWasChanges;

		public List<UserInfo.License> Licenses { get; private set; } = new List<UserInfo.License>();
		public UserInfo.License CurrentLicense { get; private set; }

		public bool IsValid
		{
			get { return CurrentLicense != null; }
		}

		internal void RequestWasSend()
		{
			if (OnRequestWasSend != null)
				OnRequestWasSend();
		}

		internal void Set(List<UserInfo.License> licenses)
		{
			Licenses = licenses;
			// The current licence is kept when one with the same id is still listed. Otherwise the
			// first one is taken, or null when the list is empty.
			if (CurrentLicense == null || !licenses.Any(license => license.id == CurrentLicense.id))
				CurrentLicense = licenses.FirstOrDefault();
			Changed();
		}

		internal void Select(int index)
		{
			// Out-of-range indexes such as -1, and choosing the current licence again, change
			// nothing and raise no event.
			if (index < 0 || index >= Licenses.Count || Licenses[index] == CurrentLicense)
				return;
			CurrentLicense = Licenses[index];
			Changed();
		}

		private void Changed()
		{
			if (OnModelWasChanges != null)
				OnModelWasChanges();
		}
	}
}
