/*
 * Deletes the selected documents of an image gallery in two steps. After the user confirms, the
 * project removes them as one batch. Then each document the batch reports deleted is taken out of
 * the gallery one by one. Once the last removal answers, the gallery refreshes and leaves select
 * mode.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using amazon.lib;
using aux;
using vib;

namespace ui.screens.gallery.mvc
{
	public abstract class ImageBasedOnDocumentGalleryScreen : ImageGalleryScreen
	{
		protected ImageBasedOnDocumentGalleryScreen()
			: base()
		{
		}

		#region API

		public override void DeleteGroup()
		{
			// This count is used only for the question; the selection is read again once the user
			// answers.
			var totalCount = Controller.SelectedItems.Count;
			if (totalCount <= 0) { return; }

			Action<bool> action = (ok) =>
			{
				if (! ok) { return; }

				totalCount = Controller.SelectedItems.Count;
				var removeState = totalCount > 0;
				var toRemove = new List<Project.IDocument>(totalCount);
				foreach (var id in Controller.SelectedItems)
				{
					// Selected ids whose model is not an ImageBasedOnDocumentModel are left out of
					// the batch.
					var model = Controller.Find(id) as ImageBasedOnDocumentModel;
					if (model == null)
					{
						continue;
					}
					toRemove.Add(model.Document);
				}

				Action<ResultInfo, List<Project.IDocument>> removeFinisher = (info, deletedItems) =>
				{
					// A null list means the batch produced no deletions; its result reaches the
					// user only when it is not OK.
					if (deletedItems == null)
					{
						Debug.LogError("Result of deleting " + totalCount + " elements is " + info);
						if (info.res != Result.OK)
						{
							var alertMessage = string.Format(UserText.CantDeleteItem, info.res);
							Singleton<MessageBoxWindow>.Instance.ShowError(alertMessage);
						}

						return;
					}

					if (info.res == Result.OK)
					{
						var toDelete = new List<ImageBasedOnDocumentModel>(deletedItems.Count);
						foreach (var item in deletedItems)
						{
							var model = Controller.Find(item.UUID) as ImageBasedOnDocumentModel;
							if (model == null)
							{
								continue;
							}
							toDelete.Add(model);
						}
                
						// totalCount now counts pending removals: with 3 models it goes 3, 2, 1, 0
						// as delFinish answers, and only at 0 does the gallery refresh and leave
						// select mode.
						totalCount = toDelete.Count;
						if (totalCount == 0)
						{
							if (removeState)
							{
								Controller.Refresh();
							}
							AreElementsInSelectMode = false;
							return;
						}

						Action<bool> delFinish = (state) =>
						{
							totalCount--;
							removeState |= state;

							if (totalCount == 0)
							{
								if (removeState)
								{
									Controller.Refresh();
								}
								AreElementsInSelectMode = false;
							}
						};

						foreach (var item in toDelete)
						{
							Controller.RemoveElement(item, false, delFinish);
						}
					}
					else
					{
						var message = string.Format(UserText.ErrorWhileBatchDeleting, totalCount, info.res);
						Singleton<MessageBoxWindow>.Instance.ShowError(message);
					}
				};

				// Without a loaded project nothing is removed and no message is shown.
				var project = Singleton<ProjectOpener>.Instance.LoadedProject;
				if (project != null)
				{
					project.RemoveBatch(toRemove, removeFinisher);
				}
			};

			var question = string.Format(UserText.reallyDeleteGroup, totalCount);
			Singleton<MessageBoxWindow>.Instance.ShowConfirmation(question, action);
		}

		#endregion

	}
}
