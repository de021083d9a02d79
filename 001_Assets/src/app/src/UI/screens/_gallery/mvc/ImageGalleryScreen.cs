/*
 * Adds a select mode, group export and group delete to an image gallery screen.
 * AreElementsInSelectMode is the single switch. Setting it pushes flags onto every element model,
 * toggles toolbar passivity and the select button, clears the selection on exit and re-evaluates
 * the group buttons. The group buttons also follow the selection count. Export is a float-progress
 * enumerator handed to ProgressScreen after a folder is picked. Delete asks for confirmation,
 * deletes each selected file, then waits for every removal callback before finishing once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using application.logic;
using aux;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ui.screens.gallery.mvc
{
	public abstract class ImageGalleryScreen : GalleryScreen
	{
		#region Editor

		[SerializeField]
		protected common.ToggleButton selectButton;
		[SerializeField]
		protected common.Element exportGroupButton;
		[SerializeField]
		protected common.Element deleteGroupButton;

		#endregion

		#region Member

		/// <summary>
		/// Backing field; change it only through AreElementsInSelectMode so elements, toolbar and
		/// buttons stay in step.
		/// </summary>
		bool _areElementsInSelectMode;
		/// <summary>
		/// Set by the Cancel choice in ErrornHandler and checked before each element, so an export
		/// stops between elements rather than partway through a file.
		/// </summary>
		bool breakExport;

		#endregion

		#region Unity

		protected override void Awake ()
		{
			base.Awake();
		}

		protected override void Start ()
		{
			base.Start();
			Controller.SelectedItems.OnCountWasChanged += RefreshGroupActions;
			Controller.OnElementWasAdded += ElementWasAdded;
			// The button state is synced before the click handler is wired, so the first toggle
			// flips from the correct state.
			selectButton.CurrentState = AreElementsInSelectMode ? 1 : 0;
			selectButton.clickCallback += () => { AreElementsInSelectMode = !AreElementsInSelectMode; };
			exportGroupButton.clickCallback += ExportGroup;
			deleteGroupButton.clickCallback += DeleteGroup;
			RefreshGroupActions(Controller.SelectedItems.Count);
		}

		#endregion

		#region Protected/Private

		/// <summary>
		/// Called for newly added elements and, through Controller.ForEach, for every existing one
		/// when the mode changes; leaving the mode also clears Selected so no element still shows
		/// as chosen.
		/// </summary>
		void ElementWasAdded(GalleryElementModel model)
		{
			if (AreElementsInSelectMode)
			{
				model.VisualState |= GalleryElementModel.VisualStateEnum.InSelecionMode;
			}
			else
			{
				model.VisualState &= ~GalleryElementModel.VisualStateEnum.Selected;
				model.VisualState &= ~GalleryElementModel.VisualStateEnum.InSelecionMode;
			}
		}

		protected bool AreElementsInSelectMode
		{
			get { return _areElementsInSelectMode; }
			set
			{
				// The early return skips the ForEach pass and avoids clearing the selection when
				// the value is unchanged.
				if (_areElementsInSelectMode == value) return;
				_areElementsInSelectMode = value;
				Controller.ForEach(ElementWasAdded);
				ToolbarPassivity = _areElementsInSelectMode;
				selectButton.CurrentState = _areElementsInSelectMode ? 1 : 0;
				if (!_areElementsInSelectMode) Controller.SelectedItems.Clear();
				RefreshGroupActions(Controller.SelectedItems.Count);
			}
		}

		protected override void OnAnimationFinished(bool minimized)
		{
			base.OnAnimationFinished(minimized);
			if (!minimized) Controller.CenterTheFocusedItem();
		}

		void RefreshGroupActions(int count)
		{
			var isActive = count > 0;
			exportGroupButton.Blocked = !isActive;
			// Delete stays blocked while the project is not editable, even with items selected;
			// export needs only a non-empty selection.
			deleteGroupButton.Blocked = !isActive || !ProjectOpener.Instance.IsProjectEditable;
		}

		protected virtual void ResetScreen()
		{
			Controller.Clear();
			ClearSearch();
		}

		#endregion

		#region IScreen implementation

		public override bool Minimized
		{
			get { return base.Minimized; }
			set
			{
				if (base.Minimized == value) return;
				base.Minimized = value;
				// Restoring the screen (value false) always leaves select mode, which also clears
				// the selection.
				if(!value) AreElementsInSelectMode = false;
			}
		}

		#endregion

		#region Export Group

		IEnumerable<float> ExportGroupImpl(string path)
		{
			breakExport = false;
			// The selection is copied with ToArray after this first yield, so unselecting items
			// inside the loop does not disturb the iteration.
			yield return 0;
			int numberOfExportedElements = 0;
			var elements2Export = Controller.SelectedItems.ToArray();
			// Each element gets an equal slice of the bar: with 4 items the slice is 0.25, and
			// item index 2 reports 0.5 + percent * 0.25, rising from 0.5 to 0.75 while it exports.
			var elementProgress = 1f / elements2Export.Length;
			for (var i = 0; i < elements2Export.Length; i++)
			{
				if (breakExport)
				{
					yield break;
				}

				ProgressScreen.Information = string.Format("{0} of {1}", i + 1, elements2Export.Length);

				var baseProgress = Convert.ToSingle(i) / elements2Export.Length;
				yield return baseProgress;

				var id = elements2Export[i];
				var element = Controller.Find(id) as ImageElementModel;
				// An id that no longer resolves is skipped, but its slice of progress is still
				// consumed.
				if (element == null) continue;
				ProgressScreen.OperationName = "Exporting " + element.Title;
				// Colons in the title become dots before the name is joined to the chosen folder.
				var fullPath = string.Format("{0}", Path.Combine(path, element.Title.Replace(':', '.')));
				var elementExportingProcess = element.Export(fullPath);
				foreach (var percent in elementExportingProcess)
				{
					yield return baseProgress + percent * elementProgress;
				}

				// Each item is unselected as soon as it is exported, so after a cancel only the
				// items not yet exported stay selected.
				Controller.UnSelectItem(element);
				numberOfExportedElements++;
			}
			yield return 1;
			AreElementsInSelectMode = false;
		}

		private void ExportFinishedHandler()
		{
			FeaturesController.Instance.RevertState();
		}

		/// <summary>
		/// Cancel sets breakExport and stops the exporter; both Cancel and Ok return false.
		/// </summary>
		private bool ErrornHandler(MessageBoxWindow.UserDecisionEnum result)
		{
			switch (result)
			{
				case MessageBoxWindow.UserDecisionEnum.Cancel:
					breakExport = true;
					VideoTrackExporter.Instance.StopExport();
					return false;
				case MessageBoxWindow.UserDecisionEnum.Ok:
					break;

			}
			return false;
		}

		private void ExportGroup()
		{
			var count = Controller.SelectedItems.Count;
			if (count <= 0) return;
            Action<bool, string> action = (ok, path) =>
            {
                // A cancelled folder dialog starts nothing.
                if (!ok) return;
                var exportProcess = ExportGroupImpl(path);
                ProgressScreen.Run(exportProcess, ErrornHandler, ExportFinishedHandler, true);
            };
            NativeDialogs.OpenSelectFolderDialog(string.Empty, action);
		}

		#endregion

		#region Delete Group

		public virtual void DeleteGroup()
		{
			var count = Controller.SelectedItems.Count;
			if (count <= 0) return;
			// The prompt uses the count taken now; the handler re-reads the selection because it
			// may change while the box is open.
			Action<bool> approveHandler = (isApproved =>
			{
				if (!isApproved) return; 
				count = Controller.SelectedItems.Count;
				var anyRemoved = count > 0;
				var list = new List<GalleryElementModel>(count);
				// Iterates over a copy of the ids so later selection changes cannot alter this
				// loop.
				foreach (var elementId in new List<string>(Controller.SelectedItems))
				{
					var element = Controller.Find(elementId) as ImageElementModel;
					if (element == null)
					{
						continue;
					}
					if (!element.Delete())
					{
						// A file that fails to delete is logged and left out of the list, so its
						// element is not removed from the gallery.
						Trace.Error(string.Format(UserText.CantDeleteItem, element.Title));
						continue;
					}
					list.Add(element);
				}

				// count is reused as a countdown of pending removal callbacks.
				count = list.Count;
				if (count == 0)
				{
					AreElementsInSelectMode = false;
					return;
				}
				// Only the callback that brings count to zero refreshes and leaves select mode.
				// anyRemoved starts as true whenever the selection was non-empty, so in that case
				// Refresh(false) runs once whatever the callbacks report. For example, with 3
				// elements, count goes 2, 1, 0.
				Action<bool> prunedHandler = (state =>
				{
					count--;
					anyRemoved |= state;
					if (count != 0)
					{
						return;
					}
					if (anyRemoved)
					{
						Controller.Refresh(false);
					}
					AreElementsInSelectMode = false;
				});
				foreach (var element in list)
				{
					// When RemoveElement returns false, the callback is invoked here with false so
					// the countdown still reaches zero.
					if (!Controller.RemoveElement(element, false, prunedHandler))
						prunedHandler(false);
				}
			});

			var message = string.Format(UserText.reallyDeleteGroup, count);
			MessageBoxWindow.Instance.ShowConfirmation(message, approveHandler);
		}

        #endregion
    }
}
