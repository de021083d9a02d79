/*
 * Shows and edits the import options of one importer source model. Show assigns the source, and
 * the Source setter moves the Refresh subscription to that model's change event and hands its
 * schedule model to the scheduler view. Show then makes the panel visible and registers its
 * RectTransform as the screen's modality panel. Toggle clicks only flip flags on the source; the
 * toggles are redrawn by Refresh, which rebuilds each toggle's editable and on state from the
 * model. Hiding the panel releases the modality panel and applies pending schedule changes.
 */
using ImportAndSync;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using ui5;

namespace ui5
{
    /// <summary>
    /// Awake casts transform to RectTransform, so this attribute keeps holder from being null.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
	public sealed class ImporterSettingsPanel : MonoBehaviour
	{
        #region logic
        #region Life circle
        [SerializeField]
        private Text titleView;
        [SerializeField]
        private Button closeView;
        /// <summary>
        /// Backs IsWindowActive, which switches interactability of the whole panel at once.
        /// </summary>
        [SerializeField]
        private CanvasGroup panelBlocker;
        /// <summary>
        /// Each ButtonToggle5 has its own CanvasGroup blocker, and Refresh sets that blocker's
        /// interactable from the model's editability.
        /// </summary>
        [SerializeField]
        private ButtonToggle5 useRenderAppearenceElement;
        [SerializeField]
        private CanvasGroup useRenderAppearenceElementBlocker;
        [SerializeField]
        private ButtonToggle5 importSheetsElement;
        [SerializeField]
        private CanvasGroup importSheetsElementBlocker;
        [SerializeField]
        private ButtonToggle5 importViewPointsElement;
        [SerializeField]
        private CanvasGroup importViewPointsElementBlocker;
        [SerializeField]
        private ButtonToggle5 import3dModelElement;
        [SerializeField]
        private CanvasGroup import3dModelElementBlocker;
        /// <summary>
        /// Item Id 0 marks the schedule active; any other id marks it inactive.
        /// </summary>
        [SerializeField]
        private RadioGroup5 activitySchedulerController;
        [SerializeField]
        private SchedulerViewController schedulerViewController;
        [SerializeField]
        private Button updateFileButton;

        private bool IsWindowActive
        {
            get
            {
                return panelBlocker.interactable;
            }
            set
            {
                panelBlocker.interactable = value;
            }
        }

        /// <summary>
        /// Assigned as ModalityPanel when shown and compared by reference when hidden.
        /// </summary>
        private RectTransform holder;

        /// <summary>
        /// The handlers below use Source without a null check, so Source must be set before any of
        /// them fires.
        /// </summary>
        private void Awake()
        {
            holder = transform as RectTransform;
            closeView.onClick.AddListener(Close);
            activitySchedulerController.OnSelectedItemChanged += (item) =>
            {
                Source.ScheduleModel.IsScheduleActive = item.Id == 0;
            };
            // Each toggle handler only inverts the model flag; the toggle's visible state is set
            // later by Refresh.
            useRenderAppearenceElement.clickCallback += () =>
            {
                Source.DoesUseRenderAppearence = !Source.DoesUseRenderAppearence;
            };
            importSheetsElement.clickCallback += () =>
            {
                Source.DoesImportSheets = !Source.DoesImportSheets;
            };
            importViewPointsElement.clickCallback += () =>
            {
                Source.DoesImportViewpoints = !Source.DoesImportViewpoints;
            };
            import3dModelElement.clickCallback += () =>
            {
                Source.DoesImport3dModel = !Source.DoesImport3dModel;
            };
            updateFileButton.onClick.AddListener(UpdateFileHandler);
        }
 
        /// <summary>
        /// The scheduler view is initialised before the first Refresh because Refresh calls
        /// schedulerViewController.Refresh.
        /// </summary>
        private void Start() 
        {
            schedulerViewController.Init();
            Refresh();
        }
        #endregion

        /// <summary>
        /// Only FBX and IFC sources are re-imported, which is the same condition Refresh uses to
        /// enable updateFileButton; the import is given SourceFilePath rather than Path.
        /// </summary>
        private void UpdateFileHandler()
        {
            if (Source != null)
            {
                if (Source.ImporterId == ImporterIdEnum.FBX || Source.ImporterId == ImporterIdEnum.IFC)
                {
                    DorviLin.ViewerMaster.instance.ActivateImport(Source.SourceFilePath);
                }
            }
        }

        /// <summary>
        /// Disables the panel and flags a background task, then yields 100 progress steps. The
        /// restoring lines after the loop run only once the enumerator has been drained to its end.
        /// </summary>
        private IEnumerable<float> UpdateFileImpl()
        {
            IsWindowActive = false;
            aux.Singleton<ScenesAndScheluderProjectScreen>.Instance.IsBackgroundTaskInProgress = true;
            int maxIndex = 100;
            for (uint i = 0; i < maxIndex; ++i)
            {
                if (i == 50)
                {
                    ui.screens.ProgressScreen.Information = aux.UserText.UpdateYourProjet;
                }
                // Progress runs from 0 up to 0.99 and never reaches 1; for example, i = 50 gives
                // 0.5.
                yield return i / (float)maxIndex;
            }

            IsWindowActive = true;
            aux.Singleton<ScenesAndScheluderProjectScreen>.Instance.IsBackgroundTaskInProgress = false;
        }

        #region model
        private IImporterSourceModel _source;

        /// <summary>
        /// The early return on the same value keeps Refresh from being subscribed twice.
        /// Unsubscribing the old model first means it can no longer refresh this panel. The
        /// scheduler model is also cleared when the source is null.
        /// </summary>
        private IImporterSourceModel Source
        {
            get
            {
                return _source;
            }
            set
            {
                if (_source == value)
                    return;

                if (_source != null)
                {
                    _source.OnModelWasChanged -= Refresh;
                }
                _source = value;
                if (_source != null)
                {
                    _source.OnModelWasChanged += Refresh;
                }

                schedulerViewController.Model = _source != null ? _source.ScheduleModel : null;
            }
        }
        #endregion
        #region presenter
        /// <summary>
        /// The getter uses isActiveAndEnabled, which also requires every parent to be active, while
        /// the setter compares against activeSelf. Repeated Show calls on an already active object
        /// therefore neither re-register the modality panel nor refresh.
        /// </summary>
        public bool IsVisble
        {
            get
            {
                return this.isActiveAndEnabled;
            }
            private set
            {
                if (gameObject.activeSelf == value)
                    return;

                gameObject.SetActive(value);

                // This is read after SetActive, so if a parent is inactive, showing takes the else
                // branch and applies schedule changes.
                if (IsVisble)
                {
                    aux.Singleton<ScenesAndScheluderProjectScreen>.Instance.ModalityPanel = holder;
                    Refresh();
                }
                else
                {
                    // The modality panel is cleared only while it still points here, so another
                    // panel that took it over keeps it.
                    if (aux.Singleton<ScenesAndScheluderProjectScreen>.Instance.ModalityPanel == holder)
                    {
                        aux.Singleton<ScenesAndScheluderProjectScreen>.Instance.ModalityPanel = null;
                    }
                    if (Source != null)
                    {
                        Source.ScheduleModel.ApplyChanges();
                    }
                }
            }
        }

        /// <summary>
        /// A toggle shows as on only when it is editable and its flag is set. The render toggle
        /// also requires the 3D model toggle to be on. For example, with DoesImport3dModel false
        /// the render toggle is blocked and off even if DoesUseRenderAppearence is true.
        /// </summary>
        private void Refresh()
        {
            // The title is the file name taken from Source.Path, and it is empty when there is no
            // source.
            titleView.text = Source != null ? Path.GetFileName(Source.Path) : string.Empty;

            var is3dModelElementEditable = Source != null && Source.IsEditable && Source.IsImport3dModelEditable;
            import3dModelElementBlocker.interactable = is3dModelElementEditable;
            var is3dModelElementOn = is3dModelElementEditable && Source.DoesImport3dModel;
            import3dModelElement.SetState(is3dModelElementOn);

            var isRenderElementEditable = Source != null && Source.IsEditable && is3dModelElementOn && Source.IsRenderAppearenceEditable;
            useRenderAppearenceElementBlocker.interactable = isRenderElementEditable;
            var isRenderElementOn = isRenderElementEditable && Source.DoesUseRenderAppearence;
            useRenderAppearenceElement.SetState(isRenderElementOn);

            var isSheetElementEditable = Source != null && Source.IsEditable && Source.IsImportSheetsEditable;
            importSheetsElementBlocker.interactable = isSheetElementEditable;
            var isSheetElementOn = isSheetElementEditable && Source.DoesImportSheets;
            importSheetsElement.SetState(isSheetElementOn);

            var isViewPointElementEditable = Source != null && Source.IsEditable && Source.IsImportViewpointsEditable;
            importViewPointsElementBlocker.interactable = isViewPointElementEditable;
            var isViewPointOn = isViewPointElementEditable && Source.DoesImportViewpoints;
            importViewPointsElement.SetState(isViewPointOn);

            schedulerViewController.Refresh();

            updateFileButton.interactable = Source != null && (Source.ImporterId == ImporterIdEnum.FBX || Source.ImporterId == ImporterIdEnum.IFC);
        }

        /// <summary>
        /// Source is assigned first so that the Refresh run by IsVisble sees the new model.
        /// </summary>
        public void Show(IImporterSourceModel file)
        {
            Source = file;
            IsVisble = true;
        }

        public void Close()
        {
            IsVisble = false;
        }
        #endregion
        #endregion
    }
}
