/*
 * Shows one row of the revisions history list. It wraps the MultistateButton required on the same
 * object and forwards that button's click and double-click callbacks as its own events. Refresh
 * fills the status, revision, author, date and time elements from one revision and picks the
 * button state from the revision's flags. Awake must run before Refresh, Y or Reset, because Awake
 * fetches the button. Reset sets the button back to state 0 and drops every event subscriber, so a
 * pooled row starts clean for its next owner.
 */
using System;
using UnityEngine;

namespace ui.screens.revisions
{
	using common;

	[RequireComponent(typeof(MultistateButton))]
	public sealed class RevisionView : MonoBehaviour
	{
		public event Action OnSingleClick;
		public event Action OnDoubleClick;

		private void FireSingleClick()
		{
			if (OnSingleClick != null)
				OnSingleClick();
		}

		private void FireDoubleClick()
		{
			if (OnDoubleClick != null)
				OnDoubleClick();
		}

		/// <summary>
		/// Row height in pixels. The panel uses it to stack rows and to size its scroll area.
		/// </summary>
		public const float Height = 30f;

		[SerializeField]
		private common.Element statusElement = null;

		[SerializeField]
		private common.Element revisionElement = null;

		[SerializeField]
		private common.Element authorElement = null;

		[SerializeField]
		private common.Element dateElement = null;

		[SerializeField]
		private common.Element timeElement = null;

		private MultistateButton Holder;

		public float Y
		{
			get { return Holder.positionAndSize.y; }
		}

		private void Awake()
		{
			Holder = GetComponent<MultistateButton>();
			Holder.clickCallback += FireSingleClick;
			Holder.doubleClickCallback += FireDoubleClick;
		}

		public void Refresh(long revision, RevisionModelStateEnum status, string author, DateTime date, float y, float width, int order)
		{
			Holder.positionAndSize.y = y;
			Holder.positionAndSize.width = width;
			Holder.order = order;

			Refresh(revision, status, author, date);
		}

		public void Refresh(long revision, RevisionModelStateEnum status, string author, DateTime date)
		{
			// Revisions are shown one-based, so stored revision 0 appears as "1". The search
			// request matches against the same +1 text.
			revisionElement.Title = (revision + 1L).ToString();
			authorElement.Title = author;
			
			DateTime local_date = date.ToLocalTime();
			dateElement.Title = string.Format(aux.UserText.shortDateFormating, local_date);
			timeElement.Title = string.Format(aux.UserText.shortTimeFormating, local_date);
			// Latest wins over Current for the label. A revision that is neither shows an empty
			// status.
			statusElement.Title = status.Has(RevisionModelStateEnum.Latest) ? aux.UserText.latestRevision :
				status.Has(RevisionModelStateEnum.Current) ? aux.UserText.currentRevision : string.Empty;

			// Button state index: 2 when selected, 1 when current, 0 otherwise. Selected takes
			// priority, so a row that is both selected and current shows state 2.
			Holder.CurrentState = status.Has(RevisionModelStateEnum.Selected) ? 2 :
				status.Has(RevisionModelStateEnum.Current) ? 1 : 0;
		}

		public void Reset()
		{
			Holder.CurrentState = 0;

			revisionElement.Title = string.Empty;
			authorElement.Title = string.Empty;
			dateElement.Title = string.Empty;
			statusElement.Title = string.Empty;

			OnSingleClick = null;
			OnDoubleClick = null;
		}
	}
}
