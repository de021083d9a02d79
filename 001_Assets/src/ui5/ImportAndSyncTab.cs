/*
 * Binds a shared schedule model and its sync model to three panel controllers and pushes user
 * edits back into those models. When the tab is about to appear it takes both models from
 * CommonScheduleModelImpl.Instance, and Reset clears them. Each Model setter moves the
 * OnModelWasChanged subscription from the old model to the new one, so a model change calls the
 * matching Refresh. The controllers' Init runs in Start and leaves Model null until a model is
 * bound. The apply button starts a background process, which is passed up to the tab's
 * ApplyChangesProcess.
 */
using System;


using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace ui5
{
    using ImportAndSync;

	public class ImportAndSyncTab : TabScreen
	{
		[SerializeField] private ImporterAssociatedFileFilteredScrollViewController associatedFilesContainer;
		[SerializeField] private ImporterSettingsPanel importerSettingsPanel;

		[SerializeField] private CloudSyncSettingsViewController syncSettingsController;
		[SerializeField] private SyncSchedulerPanelViewController syncSchedulerViewController;
		[SerializeField] private Button importNewFileButton;

		private ISyncModel _syncModel;
		private ImportAndSync.ICommonScheduleModel _commonScheduleModel;

		protected override void Awake()
		{
			base.Awake();

			// These handlers read CommonScheduleModel when the event fires, so they act on
			// whichever model is bound at that moment.
			associatedFilesContainer.OnChangeImporterSettings += ( source ) => importerSettingsPanel.Show( source );
			associatedFilesContainer.OnRemoveAssociation += ( file ) => CommonScheduleModel.RemoveSource( file );
			importNewFileButton.onClick.AddListener( () => aux.ProjectHelper.ShowImportNewSourceDialog() );
		}

		protected override void Start()
		{
			base.Start();

			associatedFilesContainer.Init();

			syncSettingsController.Init();

			syncSchedulerViewController.Init();
			// A process returned by the schedule model's ApplyChanges is routed into this tab's
			// ApplyChangesProcess override.
			syncSchedulerViewController.OnBackgroundProcessWasStarted += this.ApplyChangesProcess;

            // Subscribed in Start and removed in OnDestroy, so the singleton stops calling into
            // this tab once it is destroyed.
            aux.Singleton<ProjectOpener>.Instance.OnProjectPropertiesWereChanged += OnProjectPropertiesWereChanged;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			aux.Singleton<ProjectOpener>.Instance.OnProjectPropertiesWereChanged -= OnProjectPropertiesWereChanged;
		}

		protected override void Refresh()
		{
			// Model change events can reach Refresh while the tab is hidden; skipping them is
			// harmless because ViewDidAppear calls Refresh again.
			if( ! IsVisible ) return;

			associatedFilesContainer.Refresh( CommonScheduleModel.Models );

			syncSchedulerViewController.Refresh();
			syncSettingsController.Refresh();
		}

		protected override void ApplyChangesProcess( threading.vibAsyncProcess context )
		{
			var prj = aux.Singleton<ProjectOpener>.Instance.LoadedProject;
			// With no loaded project the title is empty, so the message shows empty quotes.
			var prjName = prj != null ? prj.Title : string.Empty;
			var message = string.Format( aux.UserText.GetLocalizedString( "Applying scene changes to project \"{0}\"" ), prjName );
			this.ApplyChangesProcess( context, message );
		}


        /// <summary>
        /// The setter forwards the model to syncSettingsController, which manages its own change
        /// subscription.
        /// </summary>
        private ISyncModel SyncModel
        {
            get { return _syncModel; }
            set
            {
                if(_syncModel == value) return;
                _syncModel = value;
                syncSettingsController.Model = _syncModel;
            }
        }

        /// <summary>
        /// The tab and syncSchedulerViewController both subscribe to this model, and the tab's
        /// Refresh also refreshes that controller, so one visible change refreshes the scheduler
        /// panel twice.
        /// </summary>
        private ICommonScheduleModel CommonScheduleModel
        {
            get
            {
                return _commonScheduleModel;
            }
            set
            {
                if(_commonScheduleModel == value) return;
                if(_commonScheduleModel != null) _commonScheduleModel.OnModelWasChanged -= this.Refresh;
                _commonScheduleModel = value;
                if(_commonScheduleModel != null) _commonScheduleModel.OnModelWasChanged += this.Refresh;
                syncSchedulerViewController.Model = _commonScheduleModel;
            }
        }

		public override void ViewWillAppear()
		{
			base.ViewWillAppear();
			// Both models are bound before ViewDidAppear, so the Refresh that runs there already
			// sees them.
			CommonScheduleModel = CommonScheduleModelImpl.Instance;
			SyncModel = CommonScheduleModelImpl.Instance.SyncModel;
		}
		public override void ViewDidAppear()
		{
			base.ViewDidAppear();
			associatedFilesContainer.IsActive = true;
			Refresh();
		}
		public override void ViewWillDisappear()
		{
			base.ViewWillDisappear();
			associatedFilesContainer.IsActive = false;
		}
		public override void ViewDidDisappear()
		{
			base.ViewDidDisappear();
		}
		public override void Reset()
		{
			base.Reset();

			// Setting both models to null also removes this tab's and the controllers' change
			// subscriptions from the old models.
			importerSettingsPanel.Close();
            SyncModel = null;
            CommonScheduleModel = null;
		}
	}



	/// <summary>
	/// Shows the sync type and whether the project is local or cloud for an ISyncModel, and writes
	/// the chosen sync type back to it.
	/// </summary>
	[Serializable]
	class CloudSyncSettingsViewController
	{
		[SerializeField] private CanvasGroup panelBlocker;
		[SerializeField] private RadioGroup5 syncTypeView;
		[SerializeField] private ButtonToggle5 automaticalySyncButton;
		[SerializeField] private Button uploadOnTheCloud;
		[SerializeField] private GameObject localProjectPanel;
		[SerializeField] private GameObject cloudProjectPanel;

		private ISyncModel _model;

		public ISyncModel Model 
		{
			get { return _model; }
			set
			{
				if(_model == value) return;
				if(_model != null) Model.OnModelWasChanged -= Refresh;
				_model = value;
                if(_model != null) Model.OnModelWasChanged += Refresh;
			}
		}

		public void Init()
		{
			// The clicked item's Id is cast directly to SyncTypeEnum, so radio item ids must match
			// the enum values.
			syncTypeView.OnItemClicked += ( item ) => Model.SyncType = (ImportAndSync.SyncTypeEnum)item.Id;
			uploadOnTheCloud.onClick.AddListener( () =>
			{
				// The loaded project is handed to NewProjectScreen before the state change
				// switches the screen to it.
				aux.Singleton<NewProjectScreen>.Instance.ProjectToUpload = aux.Singleton<ProjectOpener>.Instance.LoadedProject;
				aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.NEW_PROJECT_SCREEN;
			});

			Model = null;
		}

		public void Refresh()
		{
			// With no model the blocker is made non-interactable and the remaining widgets keep
			// their last values.
			panelBlocker.interactable = ! ( Model == null );
			if( Model == null ) return;
			IsLocalProject = Model.IsLocal;

			syncTypeView.SelectedItemId = (int)Model.SyncType;
		}

		/// <summary>
		/// Write-only: exactly one of the local and cloud panels is active.
		/// </summary>
		public bool IsLocalProject
		{
			set
			{
				localProjectPanel.SetActive( value );
				cloudProjectPanel.SetActive( ! value );
			}
		}
	}



	/// <summary>
	/// Edits an IScheduleModel: an active or inactive radio, weekday toggles stored as flag bits, a
	/// 12-hour time entry and an auto-upload toggle.
	/// </summary>
	[Serializable]
	public class SchedulerViewController
	{
		[SerializeField] private CanvasGroup blocker;
		[SerializeField] private RadioGroup5 activityScheduleControllerElement;
		[SerializeField] private ButtonToggle5 doesAutomaticalyUploadOnTheCloud;
		[SerializeField] private CanvasGroup automaticalyUploadOnTheCloudElementBlocker;
		[SerializeField] private RadioGroupItem5[] weekOfDays;
		[SerializeField] private InputField hoursElement;
		[SerializeField] private InputField minutesElement;
		[SerializeField] private ExpandableComboBox5 am_pmChoser;

		private IScheduleModel _model;

		public IScheduleModel Model
		{
			get { return _model; }
			set
			{
				if(_model == value) return;
				if(_model != null) _model.OnModelWasChanged -= Refresh;
				_model = value;
                if(_model != null) _model.OnModelWasChanged += Refresh;
			}
		}

		/// <summary>
		/// Set only when a click turns the schedule from inactive to active; SendStatistic sends
		/// one stat and clears it.
		/// </summary>
		private bool NeedSendShedulerActivittyStatistic { get; set; }
		public void SendStatistic()
		{
			if(NeedSendShedulerActivittyStatistic)
			{
				var item = new System.Collections.Generic.Dictionary<string,string>();
				item[ "initiator" ] = "viewer";
				Statistics.AddStat( vim.StatActionType.KEY_SCHEDULER, item ); // statistic
				NeedSendShedulerActivittyStatistic = false;
			}
		}

		/// <summary>
		/// Refresh writes the hour and minute text, which fires onValueChanged and calls
		/// UpdateTime; this flag stops those writes from going back into the model.
		/// </summary>
		private bool areInRefreshState = false;
		private void UpdateTime()
		{
            // An empty field leaves the stored time unchanged, so the user can clear a field while
            // typing.
            if(areInRefreshState || string.IsNullOrEmpty(hoursElement.text) || string.IsNullOrEmpty(minutesElement.text)) return;
			int hours = 0;
			if(!int.TryParse(hoursElement.text, out hours)) hours = 0;
            // Converts 12-hour input to 24-hour time: "12" with AM (id 0) gives 0, "3" with PM
            // gives 15, "12" with PM stays 12, and "15" is clamped to 12 first. The later % 24 has
            // no effect, since hours are already 0 to 23.
            hours = Mathf.Clamp(hours, 1, 12);
            if(am_pmChoser.Items.SelectedItemId == 0)
            {
                if(hours == 12) hours = 0;
            }
            else
            {
                if(hours != 12) hours = hours + 12;
            }
            hours = hours % 24;
			int minutes = 0;
			if(!int.TryParse(minutesElement.text, out minutes )) minutes = 0;
			minutes = Mathf.Clamp(minutes, 0, 59);
			// An unchanged time skips the write to the model.
			if(hours == Model.ScheduleTime.Hours && minutes == Model.ScheduleTime.Minutes) return;
			var time = new TimeSpan(hours, minutes, 0);
			Model.ScheduleTime = time;
		}
		private void UpdateHours(string value){ UpdateTime(); }
		private void UpdateMinutes(string value){ UpdateTime(); }

		public void Refresh()
		{
			blocker.interactable = Model != null && Model.IsScheduleActive;
			// Item 0 means active and 1 inactive, the same mapping Init uses for clicks.
			activityScheduleControllerElement.SelectedItemId = Model != null && Model.IsScheduleActive ? 0 : 1;
			// The disposer is given the action that clears the flag, so the flag is reset when the
			// using block ends.
			areInRefreshState = true; using (new aux.ActionDisposer( () => areInRefreshState = false ))
			{
				Action<RadioGroupItem5> refreshScheduleDay = ( item ) =>
				{
				    var value = (ScheduleDayEnum)item.Id;
				    item.Selected = Model != null ? Model.ScheduleDay.Has( value ) : false;
				};
				Array.ForEach( weekOfDays, refreshScheduleDay );
				var time = Model != null ? Model.ScheduleTime : TimeSpan.Zero;
                // Converts back to 12-hour display: 0:xx shows "12" AM, 13:05 shows "1" PM, and
                // 12:xx shows "12" PM. Minutes are shown without zero padding, so 5 shows "5".
                am_pmChoser.Items.SelectedItemId = time.Hours > 11 ? 1 : 0;
                hoursElement.text = string.Format( "{0}", time.Hours > 12 ? time.Hours - 12 : time.Hours == 0 ? 12 : time.Hours );
				minutesElement.text = string.Format( "{0}", time.Minutes );
                // The toggle shows as on only when the model allows editing it and auto-commit is
                // set.
                var doesAutomaticalCommitEditable = Model != null && Model.IsAutomaticalyCommitEditable;
				automaticalyUploadOnTheCloudElementBlocker.interactable = doesAutomaticalCommitEditable;
				doesAutomaticalyUploadOnTheCloud.SetState( doesAutomaticalCommitEditable && Model.DoesAutomaticalyCommit );
			}
		}

		public void Init()
		{
			NeedSendShedulerActivittyStatistic = false;
			activityScheduleControllerElement.OnItemClicked += ( item ) =>
			{
			    var wasScheduleActive = Model.IsScheduleActive;
			    Model.IsScheduleActive = item.Id == 0;
			    // Only an inactive-to-active transition arms the statistic; it is not cleared
			    // here, so turning the schedule off afterwards still leaves it armed.
			    NeedSendShedulerActivittyStatistic = ! wasScheduleActive && Model.IsScheduleActive;
			};
			doesAutomaticalyUploadOnTheCloud.clickCallback += () => Model.DoesAutomaticalyCommit = !Model.DoesAutomaticalyCommit;
			am_pmChoser.Items.SelectedItemId = 0;
			am_pmChoser.Items.OnSelectedItemChanged += ( item ) => UpdateTime();
			hoursElement.onValueChanged.AddListener( UpdateHours );
			minutesElement.onValueChanged.AddListener( UpdateMinutes );
			// Toggles one day's bit: it is ORed in when absent and masked out with AND NOT when
			// present.
			Action<RadioGroupItem5> onWeekDayClick = ( item ) =>
			{
			    var value = (ScheduleDayEnum)item.Id;
				if(!Model.ScheduleDay.Has( value ))
				{
					Model.ScheduleDay |= value;
				}
				else
				{
					Model.ScheduleDay &= ~value;
				}
			};
			// Every weekday item starts deselected, and each gets the shared toggle handler.
			Action<RadioGroupItem5> init = ( item ) =>
			{
			    item.Selected = false;
			    item.OnAction += onWeekDayClick;
			};
			Array.ForEach( weekOfDays, init );
		}
	}



	/// <summary>
	/// Wraps an ICommonScheduleModel, passes its ScheduleModel to the inner scheduler controller,
	/// and controls the apply and reset buttons.
	/// </summary>
	[Serializable]
	class SyncSchedulerPanelViewController
	{
		[SerializeField] private CanvasGroup panelBlocker;
		[SerializeField] private Button applyButton;
		[SerializeField] private Button resetScheguleButton;
		[SerializeField] private GameObject schegulePanel;
		[SerializeField] private GameObject messagePanel;
		[SerializeField] private SchedulerViewController schedulerViewController;

		private ICommonScheduleModel _model;

        public event Action<threading.vibAsyncProcess> OnBackgroundProcessWasStarted;

		public ICommonScheduleModel Model
		{
			get
			{
				return _model;
			}
			set
			{
				if(_model == value) return;
                if(_model != null) Model.OnModelWasChanged -= Refresh;
                _model = value;
                // The inner controller follows the outer model; a null outer model clears the
                // inner one.
                schedulerViewController.Model = _model == null ? null : _model.ScheduleModel;
                if(_model != null) Model.OnModelWasChanged += Refresh;
			}
		}

		public void Init()
		{
            resetScheguleButton.onClick.AddListener(() => Model.Reset());
			Model = null;
			schedulerViewController.Init();
			applyButton.onClick.AddListener( ApplyButtonHandler );
		}

		public void Refresh()
		{
			panelBlocker.interactable = ! ( Model == null );
			// When custom schedule settings apply, the message panel replaces the schedule panel.
			DoCustomSettingsEnable = Model != null && Model.DoScheduleCustomSettingsEnable;
			schedulerViewController.Refresh();
            // Reset is enabled only while a schedule model exists and its schedule is active.
            resetScheguleButton.interactable = Model != null && Model.ScheduleModel != null && Model.ScheduleModel.IsScheduleActive;
			// Apply is enabled only after the model reports unsaved changes.
			applyButton.interactable = Model != null && Model.WasChanged;
		}

		private bool DoCustomSettingsEnable {set { schegulePanel.SetActive( ! value ); messagePanel.SetActive( value ); }}

		private void ApplyButtonHandler()
		{
			// ApplyChanges may return null; the event is raised only for a non-null process with a
			// listener, and the statistic is sent either way.
			var process = Model.ApplyChanges();
			if( process != null && this.OnBackgroundProcessWasStarted != null )
				this.OnBackgroundProcessWasStarted( process );
			schedulerViewController.SendStatistic();
		}
    }
}
