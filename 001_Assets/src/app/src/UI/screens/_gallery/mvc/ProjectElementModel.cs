/*
 * Gallery model for one project, holding a ProjectItem built from the data it is given. Assigning
 * Project derives the id, title, modification date, status text and a set of action flags. It then
 * marks the preview for reload when its link changed, and raises a Kind change when the archived
 * or suspended state flipped. Spawn wires the view's buttons to handlers that confirm with the
 * user, call RevisionControl or ProjectOpener, and remove the element from the controller when
 * needed. Repaint and OnDataWasChangedHandler push model state into ProjectElementView. Project
 * elements are never selectable; only highlighting has an effect.
 */
using System;
using amazon.lib;
using application.logic;
using aux;
using System.Collections.Generic;
using UnityEngine;
using Project = amazon.lib.RevisionControl.ProjectItem;

namespace ui.screens.gallery.mvc
{
	public sealed class ProjectElementModel : GalleryElementModel
	{
		#region Th type definitions.

		/// <summary>
		/// Bits combined into ProjectElementState. UpdateProjectElementState recomputes every bit
		/// except Edit, Menu and Duplicatable, which pass through unchanged.
		/// </summary>
		[Flags]
		public enum ProjectElementStateEnum
		{
			None = 0,
			UpdateAvailable = 1 << 0,
            Loaded = 1 << 1,
			Edit = 1 << 2,
			Menu = 1 << 3,
			Deletable = 1 << 4,
			ClearCachable = 1 << 5,
			Unsubscribable = 1 << 6,
			LoadCache = 1 << 7,
		    Cloud = 1 << 8,
		    Duplicatable = 1 << 9
		}

		#endregion

		#region Members

        /// <summary>
        /// Replaced only through the Project setter, which derives every dependent field from it.
        /// </summary>
        Project _project;
		ProjectElementStateEnum _projectElementState;

		#endregion

		#region Life cycle.

		/// <summary>
		/// Assigning through the setter means a new model has its id, title, date, status and flags
		/// filled in before it is used.
		/// </summary>
		public ProjectElementModel(Project data, GalleryScrollView _controller, GalleryElementView _viewPrefab) :
			base(_controller, _viewPrefab)
		{
			Project = data;
		}

		#endregion

		#region Querry

		public string Tooltip
		{
			get
			{
				var path = string.Format("{0} ({1})", Id, Project.Reference.FilePath);
				// && binds tighter than ||: the id plus file path is shown for cloud projects with
				// a cache, or for detached ones; all others show only the id.
				return Project.IsCloud && Project.HasCache || Project.HadBeenDetached ? path : Id;
			}
		}

		public string DetailInformation { get; private set; }

		#endregion

		#region Model overrides

		public Project Project
		{
			get { return _project; }
			set
			{
                var oldOne = _project;
                // Stores a new ProjectItem constructed from the value; oldOne keeps the previous
                // item so UpdateContent and CheckFilter can compare the two.
                _project = new Project(value);
				Id = _project.Id;
				Title = _project.Title;
				DateTime date;
				date = new DateTime();
			    // Local projects and cached cloud ones prefer the date stored under their Uri in
			    // lastOpenedProjects. If it is missing or unparsable, the code uses the cloud
			    // modified date for a valid cloud project, otherwise the cache modified date. An
			    // uncached cloud project always uses that fallback.
			    if (!Project.IsCloud || (_project.IsCloud && _project.HasCache))
			    {
			        var path = string.Empty;
			        if (!ProjectOpener.lastOpenedProjects.TryGetValue(_project.Uri, out path) ||
			            !DateTime.TryParse(path, out date))
			        {
			            date = _project.IsValidCloud ? _project.CloudModified : _project.CacheModified;
			        }
			    }
			    else
			    {
			        date = _project.IsValidCloud ? _project.CloudModified : _project.CacheModified;
			    }

				ModificationDate = date;
				// The first matching case wins. For example, a valid cloud project while online,
				// neither archived nor suspended, with differing revisions shows WasUpdated, even
				// if its reference is local storage.
				DetailInformation = 
					!_project.IsCloud ? UserText.Local :
					!_project.IsValidCloud || !Web.LastConnected ? UserText.Offline :
					_project.CloudArchived ? UserText.Archived :
					_project.CloudSuspended ? UserText.Suspended :
					IsUpdateAvailable ? UserText.WasUpdated :
					_project.Reference.IsLocalStorage ? UserText.SharedLocation :
					UserText.Cloud;
				// State and content checks run only after the id, title, date and status are set,
				// because they read those values.
				RefreshProjectState();
                UpdateContent(oldOne, _project);
			    CheckFilter(oldOne, _project);
            }
		}

        private void UpdateContent(Project from, Project to)
        {
            var fromId = from != null ? from.SmallPreviewLink : string.Empty;
            var toId = to != null ? to.SmallPreviewLink : string.Empty;
            // Case-insensitive. On the first assignment the old side is an empty string, so any
            // non-empty new link marks the content unloaded.
            if (String.Compare(fromId, toId, true) != 0)
            {
                ContentState = ContentStateEnum.UNLOADED;
            }
        }

		/// <summary>
		/// Checks, which parts of the data are changed.
		/// </summary>
		/// <param name="from">From.</param>
		/// <param name="to">To.</param>
		private void CheckFilter(Project from, Project to)
		{
			// The first assignment has no previous project, so no Kind change is raised then.
			if (from == null || to == null) return;
			var changed = from.CloudArchived != to.CloudArchived;
			changed |= from.CloudSuspended != to.CloudSuspended;
			if (changed)
			{
				FierOnDataChanged(ChangesEnum.Kind);
			}
		}

	    #endregion

		#region Visiting

		/// <summary>
		/// Project tiles never take part in selection, so Select and Unselect do nothing.
		/// </summary>
		public override bool IsSelectable { get { return false; }}

		public override void Select()
		{
		}

		public override void Unselect()
		{
		}

		public override void Highlight()
		{
			VisualState |= VisualStateEnum.Highlighted;
		}

		public override void Unhighlight()
		{
			VisualState &= ~VisualStateEnum.Highlighted;
		}

		public override void Action()
		{
			if (Project == null)
			{
				var text = string.Format(UserText.CantOpenProject, string.Empty);
				Trace.Error(text);
				return;
			}
            
			// After a successful open, input is ignored unless the message box is the current
			// state; a failed open reverts the features controller's state.
			if (ProjectOpener.Instance.Open(Project))
			{
				if (FeaturesController.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX) UIHelper.IgnoreInput = true;
			}else FeaturesController.Instance.RevertState();
		}

        /// <summary>
        /// "Permanent delete" for an owned cloud project, clearing the caches for other projects.
        /// </summary>
        public override bool Delete()
        {
            // If this project is the loaded one, it is unloaded first. Admin-owned cloud projects
            // are removed through RemoveProject; every other project, local ones included, only
            // has its caches cleared.
            if (Project == null) return false;
            
            if (ProjectOpener.Instance.LoadedProject != null &&
                ProjectOpener.Instance.LoadedProject.Id() == Project.Id)
            {
                ProjectOpener.Instance.LoadedProject = null;
            }

            if (Project.IsCloud && Project.CloudAccess == ProjectAccess.ADMIN)
            {
                return RevisionControl.RemoveProject(Project.Reference).IsOk;
            }

            return RevisionControl.ClearCaches(Project.Reference);
        }

		public bool ClearCaches()
		{
			if (Project == null) return false;

            
            if (ProjectOpener.Instance.LoadedProject != null &&
                ProjectOpener.Instance.LoadedProject.Id() == Project.Id)
            {
                ProjectOpener.Instance.LoadedProject = null;
            }

		    return RevisionControl.ClearCaches(Project.Reference);
		}

		protected override GalleryElementView Spawn()
		{
			var spawned = base.Spawn() as ProjectElementView;
			// Handlers are attached to each spawned view; a status click focuses this item and
			// opens the revisions screen for it.
			spawned.OnStatusWasClicked += () => { Controller.FocusedItem = this; ProjectRevisionsScreen.Instance.Show(Project); };
			spawned.OnEditWasClicked += EditHandler;
			spawned.OnDeleteWasClicked += DeleteHandler;
			spawned.OnClearCacheWasClicked += ClearCacheHandler;
			spawned.OnUnsubscribeWasClicked += UnsubscribeHandler;
			spawned.OnLoadCasheWasClicked += LoadCacheHandler;
			return spawned;
		}

		#endregion

		#region Settings controls

		protected override void RequestPreview(Action<Texture> answer)
		{
            // Local, invalid cloud or offline projects read the preview from the file. Online
            // valid cloud projects download the small preview, or get null when no link exists.
            if (!Project.IsCloud || !Project.IsValidCloud || !Web.LastConnected)
			{
				Texture texture = null;
				var openedProject = ProjectOpener.Instance.LoadedProject;
				// The loaded project is reused when its ProjectPath equals this Id. Otherwise the
				// file is opened just to read the preview and disposed by the using block. Any
				// exception is logged and a null texture is passed on.
				if (openedProject == null || Id != openedProject.ProjectPath)
				{
					try
					{
                        var path = Project.Reference.FilePath;
						using (openedProject = vib.Project.Open(path,null,true,false))
						{
							texture = ProjectHelper.GetPreviewFromLocalProject(openedProject);
						}
						
					}
					catch (Exception ex)
					{
						Debug.LogException(ex);
					}
				}
				else
				{
					texture = ProjectHelper.GetPreviewFromLocalProject(openedProject);
				}
				answer(texture);
			}
			else if (!String.IsNullOrEmpty(Project.SmallPreviewLink))
			{
				ProjectHelper.RequestToDownloadImage(Project.SmallPreviewLink, true, FilterMode.Point, answer);
			}
			else
			{
				answer(null);
			}
		}

		#region Project element state
		public ProjectElementStateEnum ProjectElementState
		{
			get { return _projectElementState; }
			set
			{
				// Assigning an unchanged value raises no VisualState change.
				if(_projectElementState == value)
					return;
				_projectElementState = value;
				FierOnDataChanged(ChangesEnum.VisualState);
			}
		}

		private ProjectElementStateEnum UpdateProjectElementState(ProjectElementStateEnum state)
		{
			// Each bit below is set or cleared from current project data, so bits left from
			// earlier calls are always overwritten.
			var istThisOneLoaded = ProjectHelper.Match(ProjectOpener.Instance.LoadedProject, Id, true);
			if (istThisOneLoaded)
			{
				state |= ProjectElementStateEnum.Loaded;
			}
			else
			{
				state &= ~ProjectElementStateEnum.Loaded;
			}

			if (IsUpdateAvailable)
			{
				state |= ProjectElementStateEnum.UpdateAvailable;
			}
			else
			{
				state &= ~ProjectElementStateEnum.UpdateAvailable;
			}

			// Unsubscribable requires a valid cloud project that this user does not hold with
			// ADMIN access and whose CloudUpdated is true.
			var isUnsubscribable = Project.IsCloud && Project.IsValidCloud && Project.CloudAccess != ProjectAccess.ADMIN && Project.CloudUpdated;
			if (isUnsubscribable)
			{
				state |= ProjectElementStateEnum.Unsubscribable;
			}
			else
			{
				state &= ~ProjectElementStateEnum.Unsubscribable;
			}

			var isClearCachable = Project.IsCloud && Project.HasCache;
			if (isClearCachable)
			{
				state |= ProjectElementStateEnum.ClearCachable;
			}
			else
			{
				state &= ~ProjectElementStateEnum.ClearCachable;
			}

			var isLoadCacheEnable = Project.IsCloud && Project.IsValidCloud;
			if (isLoadCacheEnable)
			{
				state |= ProjectElementStateEnum.LoadCache;
			}
			else
			{
				state &= ~ProjectElementStateEnum.LoadCache;
			}

			// Any local project is deletable; a cloud one is only when it is valid, held with
			// ADMIN access, and neither suspended nor archived.
			var isDeletable = !Project.IsCloud || (Project.IsValidCloud && Project.CloudAccess == ProjectAccess.ADMIN && !Project.CloudSuspended && !Project.CloudArchived);
			if (isDeletable)
			{
				state |= ProjectElementStateEnum.Deletable;
			}
			else
			{
				state &= ~ProjectElementStateEnum.Deletable;
			}

            if (Project.IsCloud)
            {
                state |= ProjectElementStateEnum.Cloud;
            }
            else
            {
                state &= ~ProjectElementStateEnum.Cloud;
            }

			return state;
		}

		public void RefreshProjectState()
		{
			ProjectElementState = UpdateProjectElementState(ProjectElementState);
            var openedProject = ProjectOpener.Instance.LoadedProject;
            // When the loaded project matches Id with the true argument but not with false, the
            // title comes from the loaded project; otherwise it comes from Project.
            if (ProjectHelper.Match(openedProject, Id, true) && !ProjectHelper.Match(openedProject, Id, false))
            {
                Title = openedProject.Title;
            }
            else
            {
                Title = Project.Title;
            }
		}
		#endregion

		public bool IsUpdateAvailable
		{
			get
			{
				// True only with a valid cloud copy and a valid cache whose revisions differ:
				// cloud revision 12 against cache 11 gives true, while equal revisions give false.
				return Project != null && Project.IsCloud && Project.IsValidCloud && Project.IsValidCache &&
				       Project.CloudRevizion != Project.CacheRevizion;
			}
		}
        #endregion

        #region Event Handlers

        private void EditHandler()
        {
            ProjectsScreen.Instance.EditedElement = this;
        }

	    private void DeleteHandler()
        {
            Action<bool> approveHandler = (wasApproved =>
            {
                if (!wasApproved) return;
                var isDelete = Delete();
                if (!isDelete)
                {
                    Trace.Error(string.Format(UserText.CantDeleteItem, Title));
                }
            });
			
            MessageBoxWindow.Instance.ShowConfirmation(UserText.reallyDelete, approveHandler);
        }

        private void ClearCacheHandler()
        {
            Action<bool> approveHandler = (wasApproved =>
            {
                // The statistic is recorded for both approval and decline, before the decline
                // check returns.
                var statparams = new Dictionary<string, string>()
                {
                    { "user_approved_action", wasApproved.ToString() },
                };
                Statistics.AddStat(vim.StatActionType.ui_edit_project_clear_cache, statparams);
                if (!wasApproved) return;
                var isClear = ClearCaches();
                if (!isClear)
                {
                    Trace.Error(string.Format(UserText.cantClearCache, Title));
                    return;
                }
                ProjectsScreen.Instance.EditedElement = null;
				// After caches are cleared, the element stays in the gallery only while the
				// project is still a valid cloud project.
				if (!Project.IsValidCloud)
				{
					Controller.RemoveElement(this);
				}
            });
            MessageBoxWindow.Instance.ShowConfirmation(UserText.reallyClearCache, approveHandler);
        }

        private void UnsubscribeHandler()
        {
            Action<bool> approveHandler = (wasApproved =>
            {
                if (!wasApproved) return;
                var isUnsubscribed = RevisionControl.Instance.UnsubscribeProject(Project.Reference);
                if (!isUnsubscribed)
                {
                    Trace.Error(string.Format(UserText.cantUnsubscribe, Title));
                    return;
                }
                ProjectsScreen.Instance.EditedElement = null;
                // On success the element is removed from the gallery and the edited element is
                // reset.
                Controller.RemoveElement(this);
            });
            MessageBoxWindow.Instance.ShowConfirmation(UserText.reallyUnsubscribe, approveHandler);
        }

        private void LoadCacheHandler()
        {
            if (Project == null)
            {
                var text = "Can't load project cache";
                Trace.Error(text);
                return;
            }
            Statistics.AddStat(vim.StatActionType.ui_edit_project_refresh, null);
	        ProjectOpener.Instance.Open(Project,true);
        }
        #endregion

        #region IWhaveWindow implementation

        public override void Repaint(float x, float y)
        {
            // Repaint pushes visual state, tooltip and status on every call, whereas
            // OnDataWasChangedHandler updates only the parts named in its flags.
            base.Repaint(x, y);
            var typedView = View as ProjectElementView;
            typedView.Refresh(VisualState, ProjectElementState);
            typedView.RefreshTooltip(Tooltip);
            typedView.RefreshStatus(DetailInformation);
        }

        public override void OnDataWasChangedHandler(ChangesEnum changes)
        {
            base.OnDataWasChangedHandler(changes);
            var typedView = View as ProjectElementView;
            if (typedView == null)
			{
				return;
			}
			// Status text is refreshed alongside the visual state because both derive from the
			// same Project assignment.
			if (changes.Has(ChangesEnum.VisualState))
            {
                typedView.Refresh(VisualState, ProjectElementState);
                typedView.RefreshStatus(DetailInformation);
            }
            if (changes.Has(ChangesEnum.Id))
            {
                typedView.RefreshTooltip(Tooltip);
            }
            if (changes.Has(ChangesEnum.Title))
            {
                typedView.Refresh(Title);
            }
        }
        #endregion
    }
}
