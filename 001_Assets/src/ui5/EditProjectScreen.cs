/*
 * Shows or hides an edit screen as the program's state changes, and turns its show and hide
 * animations into Will/Did appear and disappear calls for subclasses. It displays the loaded
 * project's title and plays a busy indicator while IsBackgroundTaskInProgress is set. Becoming
 * minimized clears the busy state and makes the content interactable again.
 */
using aux;
using application.logic;
using UnityEngine;
using UnityEngine.UI;
using vib;

namespace ui5
{
	/// <summary>
	/// A screen that edits the loaded project (properties, sharing, visuals, scenes and scheduler): it shows itself
	/// when the program comes to its state (ScreenState) and hides otherwise; the project's title in its header, a busy
	/// indicator and a blocker of its content while a request runs. Its content hears of it through the virtuals.
	/// </summary>
	public abstract class EditProjectScreen : Screen5
	{
		[SerializeField]
		private Button close;

		[SerializeField]
		private Text projectTitleElement;

		[SerializeField]
		private RawImageAnimation indicator;

		[SerializeField]
		private CanvasGroup screenCanvasGroup;

		[SerializeField]
		private RectTransform _modalityPlaceHolder;

		private Transform _modalityPanelOriginalParent;
		private RectTransform _modalityPanel;
		private bool _isBackgroundTaskInProgress;

		/// <summary>A panel shown over the screen's content (moved under the place holder while it is the modal one).</summary>
		public RectTransform ModalityPanel
		{
			get { return _modalityPanel; }
			set
			{
				// Setting a new panel first returns the previous one to the parent it had before;
				// setting null only returns the current one.
				if (_modalityPanel == value)
					return;
				if (_modalityPanel != null)
					_modalityPanel.SetParent(_modalityPanelOriginalParent, false);
				_modalityPanel = value;
				if (_modalityPanel != null)
				{
					_modalityPanelOriginalParent = _modalityPanel.parent;
					_modalityPanel.SetParent(_modalityPlaceHolder, false);
				}
			}
		}

		/// <summary>
		/// The state that shows this screen in ProcessStateChanging; subclasses set it.
		/// </summary>
		protected ScreensEnum ScreenState { get; set; }

		public bool IsBackgroundTaskInProgress
		{
			get { return _isBackgroundTaskInProgress; }
			set
			{
				if (_isBackgroundTaskInProgress == value)
					return;
				_isBackgroundTaskInProgress = value;
				RefreshIndicator();
			}
		}

		public bool IsInteractable
		{
			get { return screenCanvasGroup.interactable; }
			set { screenCanvasGroup.interactable = value; }
		}

		protected override void Awake()
		{
			base.Awake();
			close.onClick.AddListener(() => Singleton<FeaturesController>.Instance.RevertState());
			// Which pair runs, the appear calls or the disappear calls, depends on Minimized at
			// the moment each animation event fires.
			AnimationStarted += () =>
			{
				if (!Minimized)
					WillAppear();
				else
					WillDisappear();
			};
			AnimationFinished += () =>
			{
				if (!Minimized)
					DidAppear();
				else
					DidDisappear();
			};
			MinimizedWasChanged += minimized =>
			{
				if (minimized)
					ResetView();
			};
		}

		protected override void Start()
		{
			base.Start();
			Singleton<ProjectOpener>.Instance.LoadedProjectChanged += project => Refresh();
			Singleton<ProjectOpener>.Instance.OnProjectPropertiesWereChanged += project => Refresh();
			// Starts hidden; loading a project or changing its properties refreshes the title even
			// while the screen is hidden.
			Minimized = true;
		}

		protected virtual void WillAppear()
		{
			Refresh();
		}

		protected virtual void DidAppear()
		{
		}

		protected virtual void WillDisappear()
		{
		}

		protected virtual void DidDisappear()
		{
			RefreshIndicator();
		}

		protected virtual void ResetView()
		{
			IsBackgroundTaskInProgress = false;
			IsInteractable = true;
		}

		protected virtual void Refresh()
		{
			Project project = Singleton<ProjectOpener>.Instance.LoadedProject;
			projectTitleElement.text = project != null ? project.Title : string.Empty;
			RefreshIndicator();
		}

		private void RefreshIndicator()
		{
			if (IsBackgroundTaskInProgress)
				indicator.Play();
			else
				indicator.Stop();
		}

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// Message and modal boxes leave the screen as it is.
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
				return;
			if (to == ScreenState)
			{
				// Coming back from the progress or modal screen shows the screen with no
				// animation. StopAllCoroutines cancels a MinimizeWithDelay that is still running
				// from the move there.
				AnimationType = (from == ScreensEnum.PROGRESS_SCREEN || from == ScreensEnum.MODAL_SCREEN) ? AnimationEnum.None : InitialAnimationType;
				StopAllCoroutines();
				Minimized = false;
			}
			else if (to == ScreensEnum.PROGRESS_SCREEN || to == ScreensEnum.MODAL_SCREEN)
			{
				// Going to the progress or modal screen starts MinimizeWithDelay with 0.3 instead
				// of minimizing at once; any other state minimizes directly.
				StartCoroutine(MinimizeWithDelay(0.3f));
			}
			else
			{
				Minimized = true;
			}
		}
	}
}
