/*
 * Fetches the revision list of the panel's project from RevisionControl and turns it into models
 * on the sibling RevisionsHistoryPanel. Connect hooks the base class's BuildActivated event so the
 * panel's progress indicator is shown or hidden. Build runs synchronously. It reads the list,
 * converts each entry to RawData and lets the panel create one model per entry, skipping
 * duplicates. It then marks the highest revision as latest, reorders the rows, centres on the
 * current revision and refreshes the panel.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace ui.screens.revisions
{
	using amazon.lib;
	using ProjectItem = amazon.lib.RevisionControl.ProjectItem;
	using Prj4_Revision = amazon.lib.RevisionControl.Prj4_Revision;

	[RequireComponent(typeof(RevisionsHistoryPanel))]
	public sealed class RevisionsHistoryListBuilder : common.ListBuilder
	{
		private RevisionsHistoryPanel Controller;

		public ProjectItem Context
		{
			get { return Controller.Context; }
		}

		private IList<RevisionModel.RawData> rawData = new List<RevisionModel.RawData>(10);

		#region Unity API
		private void Awake()
		{
			Controller = GetComponent<RevisionsHistoryPanel>();
		}

		private void Start()
		{
			Connect();
		}

		public override void Connect()
		{
			BuildActivated += (bool activated) =>
			{
				if (activated)
					Controller.ActivateProgressIndicator();
				else
					Controller.DeactivateProgressIndicator();
			};
		}

		public override void Disconnect()
		{

		}
		#endregion

		public override void Build()
		{
			// Only cloud projects have a revision list. With no context, or a local one, the
			// panel's models are left untouched.
			if (Context == null || !Context.IsCloud)
				return;

			BuildStarted();

			ResultInfo info;
			List<Prj4_Revision> revisionControlList = RevisionControl.Prj4_GetListRevisions(Context.Id, out info);

			// On failure the error is logged and the build ends without changing the panel's
			// models.
			if (info.res != Result.Success)
			{
				Debug.LogError("GetListRevisions error:\n\n result: " + info.res + "\n info: " + info.info + "\n ex: " + info.ex);
				BuildStoped();
				return;
			}

			RevisionModel latestModel = null;
			IList<RevisionModel.RawData> data = ParseRevisionList(revisionControlList);
			for (var index = 0; index < data.Count; index++)
			{
				RevisionModel.RawData element = data[index];
				RevisionModel model = Controller.CreateRevisionModel(element);

				if (model == null)
					continue;

				// Keeps the highest revision number. For example, revisions 3, 7 and 5 leave 7 as
				// latest. CreateRevisionModel returns null for duplicate numbers, so ties do not
				// reach this comparison.
				if (latestModel == null || latestModel.Revision <= model.Revision)
					latestModel = model;
			}

			Controller.LatestRevision = latestModel;
			Controller.ReorderElements();
			Controller.CenterTheElement(Controller.CurrentRevision);
			Controller.Refresh();

			BuildStoped();
		}

		public override void CancelBuilding()
		{

		}

		private IList<RevisionModel.RawData> ParseRevisionList(List<Prj4_Revision> revisions_list)
		{
			// rawData is a single reused list, so each call overwrites what the previous call
			// returned. Build reads it fully before returning.
			rawData.Clear();

			if (revisions_list == null)
				return rawData;

			foreach (Prj4_Revision rev in revisions_list)
			{
				rawData.Add(new RevisionModel.RawData {
					Revision = rev.number,
					Author = rev.author,
					Date = rev.created,
					Version = rev.project_version
				});
			}

			return rawData;
		}
	}
}
