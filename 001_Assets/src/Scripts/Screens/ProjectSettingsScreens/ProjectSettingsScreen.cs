/*
 * Hosts the project settings tabs in a screen that slides between minimized and shown. Animation
 * start and finish hooks drive the tabs' appear and disappear calls. The last selected tab id is
 * saved to PlayerPrefs and restored in Start, and the title follows the loaded project. A busy
 * flag plays or stops the indicator, a CanvasGroup switch blocks input, and a slot can temporarily
 * reparent another panel into the screen.
 */
using UnityEngine;
using UnityEngine.UI;
using vib;
using aux;
using application.logic;

namespace ui5
{
	public class ProjectSettingsScreen : Screen5
	{
		private const string ActiveProjectSettingsTabKey = "ActiveProjectSettingsTabKey";

		[SerializeField]
		private Button close;

		[SerializeField]
		private Text projectTitleElement;

		[SerializeField]
		private RawImageAnimation indicator;

		[SerializeField]
		private AnimatedTabs tabs;

		[SerializeField]
		private RectTransform _modalityPlaceHolder;

		private Transform _modalityPanelOriginalParent;

		private RectTransform _modalityPanel;

		private bool _isBackgroundTaskInProgress;

		[SerializeField]
		private CanvasGroup screenCanvasGroup;

		public RectTransform ModalityPanel
		{
			get
			{
				return _modalityPanel;
			}

			// Moving a panel in records its current parent and puts it under the placeholder.
			// Replacing it, or setting null, first returns the previous panel to the parent it
			// came from. Setting the same panel again does nothing.
			set
			{
				if (_modalityPanel == value)
				{
					return;
				}
				if (_modalityPanel != null)
				{
					_modalityPanel.SetParent(_modalityPanelOriginalParent, false);
				}
				_modalityPanel = value;
				if (_modalityPanel != null)
				{
					_modalityPanelOriginalParent = _modalityPanel.parent;
					_modalityPanel.SetParent(_modalityPlaceHolder, false);
				}
			}
		}

		public AnimatedTabs Tabs
		{
			get { return tabs; }
		}

		public bool IsBackgroundTaskInProgress
		{
			get { return _isBackgroundTaskInProgress; }
			set
			{
				if (_isBackgroundTaskInProgress == value)
				{
					return;
				}
				_isBackgroundTaskInProgress = value;
				RefreshIndicator();
			}
		}

		public bool IsInteractable
		{
			get { return screenCanvasGroup.interactable; }
			set
			{
				if (IsInteractable == value)
				{
					return;
				}
				screenCanvasGroup.interactable = value;
			}
		}

		protected override void Awake()
		{
			base.Awake();
			// Every tab change stores the target id, so the next run reopens on it.
			Tabs.SelectedTabIdWasSet += (from, to) => PlayerPrefs.SetInt(ActiveProjectSettingsTabKey, to);
			close.onClick.AddListener(() => Singleton<FeaturesController>.Instance.RevertState());
			// Appear calls go out when the showing animation starts and disappear calls when the
			// hiding one ends, so the tabs see the whole transition.
			AnimationStarted += () =>
			{
				if (!Minimized)
				{
					tabs.WillAppear();
					RefreshIndicator();
				}
				else
				{
					tabs.WillDisappear();
				}
			};
			AnimationFinished += () =>
			{
				if (!Minimized)
				{
					tabs.DidAppear();
				}
				else
				{
					tabs.DidDisappear();
					RefreshIndicator();
				}
			};
			MinimizedWasChanged += (minimized) =>
			{
				if (minimized)
				{
					Tabs.Reset();
				}
			};
		}

		protected override void Start()
		{
			base.Start();
			Singleton<ProjectOpener>.Instance.LoadedProjectChanged += RefreshTitle;
			Singleton<ProjectOpener>.Instance.OnProjectPropertiesWereChanged += RefreshTitle;
            // Starts minimized, then applies the saved tab id, defaulting to 0, through
            // SelectedTabIdSilence.
            Minimized = true;
            Tabs.SelectedTabIdSilence = PlayerPrefs.GetInt(ActiveProjectSettingsTabKey, 0);
		}

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
		}

		private void RefreshIndicator()
		{
			if (IsBackgroundTaskInProgress)
			{
				indicator.Play();
			}
			else
			{
				indicator.Stop();
			}
		}

		private void RefreshTitle(Project project)
		{
			projectTitleElement.text = project != null ? project.Title : string.Empty;
		}
	}
}
