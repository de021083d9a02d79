/*
 * Base behaviour for a tab panel inside an EditProjectScreen, whose interactable state it shares.
 * Awake caches the tab's RectTransform and that parent screen, and between Start and OnDestroy
 * every project property change calls Refresh. ApplyChangesProcess shows a ProgressScreen driven
 * by ProcessingProcess, which blocks the screen until the async process completes. ViewWillAppear
 * and ViewWillDisappear add and remove Trace message handlers that forward to the MessageBoxWindow
 * singleton.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using threading;
using UnityEngine;
using EasingCore;
using Localization;
using application.logic;
using ui.screens;

namespace ui5
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class TabScreen : MonoBehaviour, ITabScreen
    {
        #region Data
        protected EditProjectScreen Screen { get; private set; }

        /// <summary>
        /// Reads and writes the parent screen's flag, so a change here affects the whole
        /// EditProjectScreen, not just this tab.
        /// </summary>
        protected virtual bool IsInteractable
        {
            get { return Screen.IsInteractable; }
            set { Screen.IsInteractable = value; }
        }

        /// <summary>
        /// Yields false when there is no parent Canvas; otherwise it follows that canvas's enabled
        /// flag.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                var canvas = GetComponentInParent<Canvas>();
                return canvas == null ? false : canvas.enabled;
            }
        }

        public RectTransform Holder { get; protected set; }
        #endregion
        #region Initialize
        protected virtual void Awake()
        {
            Holder = transform as RectTransform;
            Screen = GetComponentInParent<EditProjectScreen>();
        }
        /// <summary>
        /// The subscription made here is removed in OnDestroy, so the singleton holds no handler
        /// for a destroyed tab.
        /// </summary>
        protected virtual void Start()
        {
            aux.Singleton<ProjectOpener>.Instance.OnProjectPropertiesWereChanged += OnProjectPropertiesWereChanged;
        }
        protected virtual void OnDestroy()
        {
            aux.Singleton<ProjectOpener>.Instance.OnProjectPropertiesWereChanged -= OnProjectPropertiesWereChanged;
        }
        /// <summary>
        /// The project argument is ignored, and Refresh does nothing unless a subclass overrides
        /// it.
        /// </summary>
        protected void OnProjectPropertiesWereChanged(vib.Project project)
        {
            Refresh();
        }
        #endregion

        #region Project processing
        protected virtual void ApplyChangesProcess(vibAsyncProcess context)
        {
            var project = aux.Singleton<ProjectOpener>.Instance.LoadedProject;
            // With no loaded project the message is built with an empty title.
            var projectName = project != null ? project.Title : string.Empty;
            var processName = String.Format(UserText.GetLocalizedString("Applying changes to project \"{0}\""), projectName);

            ApplyChangesProcess(context, processName);
        }

        /// <summary>
        /// A null context returns before any progress screen is shown. The cancel callback ignores
        /// the user's decision and always returns false.
        /// </summary>
        protected virtual void ApplyChangesProcess(vibAsyncProcess context, string message)
        {
            if (context == null)
                return;

            Action updateCallback = delegate
            {
                aux.Singleton<FeaturesController>.Instance.RevertState();
            };

            Func<MessageBoxWindow.UserDecisionEnum, bool> cancelCallback = delegate
            {
                return false;
            };

            ProgressScreen.OperationName = message;
            ProgressScreen.Information = string.Format(String.Empty);
            var processRoutine = ProcessingProcess(context);
            ui.screens.ProgressScreen.Run(processRoutine, cancelCallback, updateCallback, false);
        }

        /// <summary>
        /// Yields a simulated progress value each step until the context reports completion; the
        /// real progress of the process is not read.
        /// </summary>
        protected virtual IEnumerable<float> ProcessingProcess(IAsyncProcess context)
        {
            if (context == null)
                yield break;

            Action finishAction = delegate
            {
                Screen.IsBackgroundTaskInProgress = false;
                this.IsInteractable = true;
            };

            // The using block disposes the object that holds finishAction when the loop ends or
            // the iterator is disposed early.
            using (new ActionDisposer(finishAction))
            {
                // Set before the loop so the screen stays blocked for the whole process.
                Screen.IsBackgroundTaskInProgress = true;
                this.IsInteractable = false;
                float pauseInterval = 2f;
                float pauseTimer = 0f;
                var isPause = false;
                var progress = 0f;

                while (!context.IsCompleted)
                {
                    if (!isPause)
                    {
                        // The value grows by 0.0168 per step, for example 0.2856 after 17 steps.
                        progress += 0.0168f;

                        if (Mathf.Approximately(progress, 0.28f) || Mathf.Approximately(progress, 0.5f) || Mathf.Approximately(progress, 0.764f))
                        {
                            pauseTimer = 0f;
                            isPause = true;
                        }
                    }
                    else
                    {
                        if (pauseTimer > pauseInterval)
                        {
                            isPause = false;
                            pauseInterval = pauseInterval / 1.61f;
                        }
                        else pauseTimer += Time.deltaTime;
                    }

                    // Capped so the bar never shows completion on its own: after 58 steps progress
                    // is 0.9744 but 0.97 is yielded.
                    yield return Mathf.Min(progress, 0.97f);
                }
            }


        }
        #endregion

        #region Public methods
        /// <summary>
        /// Each call adds the handlers again, so it must be paired with ViewWillDisappear to avoid
        /// duplicate message boxes.
        /// </summary>
        public virtual void ViewWillAppear()
        {
            aux.Trace.ConfermationReceiver += ReceiveConfirmation;
            aux.Trace.ErrorReceiver += ReceiveError;
            aux.Trace.WarningReceiver += ReceiveWarning;
        }
        public virtual void ViewDidAppear()
        { }
        public virtual void ViewWillDisappear()
        {
            aux.Trace.ConfermationReceiver -= ReceiveConfirmation;
            aux.Trace.ErrorReceiver -= ReceiveError;
            aux.Trace.WarningReceiver -= ReceiveWarning;
        }
        public virtual void ViewDidDisappear()
        { }
        public virtual void Reset()
        { }
        #endregion

        protected virtual void Refresh()
        { }

        #region Message handling
        protected virtual void ReceiveConfirmation(string message, string okTitle, string cancelTitle, Func<bool, bool> action)
        {
            // The confirmation result goes to action, and action's bool return is discarded.
            aux.Singleton<MessageBoxWindow>.Instance.ShowConfirmation(message, okTitle, cancelTitle, delegate(bool result) { action(result); });
        }

        protected virtual void ReceiveWarning(string message, string title)
        {
            // The title is ignored; only the message text is shown.
            aux.Singleton<MessageBoxWindow>.Instance.ShowInformation(message);
        }

        protected virtual void ReceiveError(string message, string title)
        {
            // As with warnings, the title is not passed to the message box.
            aux.Singleton<MessageBoxWindow>.Instance.ShowError(message);
        }


        #endregion
    }
} // namespace ui5
