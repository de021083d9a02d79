/*
 * Shows a project's revision history, opened through Show and closed by the back button, which
 * reverts the app state. The screen minimizes or restores itself as the global screen state
 * changes, and its panel holder is disabled whenever it is minimized.
 */
using UnityEngine;
using aux;
using amazon.lib;
using application.logic;
using static amazon.lib.RevisionControl;

namespace ui.screens {
public sealed partial class ProjectRevisionsScreen: ui.common.Screen {
    
    #region GUI elements

    [SerializeField]
    private common.Area backElement;

    [SerializeField]
    private common.Area panelHolder;

    [SerializeField]
    private RevisionsHistoryPanel panel;
    
    //---------------------------------------------------

    #endregion

    #region Custom editor

    protected override void Awake() {
        base.Awake();
        _originalState = true;
    }

    protected override void Start() {
        base.Start();

        OriginalStateChanged += (bool minimized) => {
            panelHolder.setEnabled(!minimized);
        };

        backElement.clickCallback += delegate() { FeaturesController.Instance.RevertState();};
    }

    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {

        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
            return;

        // Arriving from the progress, gallery or modal screen uses the slow animation, and
        // anything else uses medium. StopAllCoroutines cancels any pending delayed minimize before
        // the screen is shown.
        if (to == ScreensEnum.PROJECT_REVISINS_SCREEN) {
            AnimationType = from == ScreensEnum.PROGRESS_SCREEN || from == ScreensEnum.PROJECTS_GALLERY_SCREEN || from == ScreensEnum.MODAL_SCREEN ? AnimationEnum.Slow : AnimationEnum.Medium;

            StopAllCoroutines();
            Minimized = false;
        } else if (to == ScreensEnum.PROGRESS_SCREEN || to == ScreensEnum.MODAL_SCREEN) {
            // Moving to the progress or modal screen minimizes after 0.3 seconds instead of at
            // once; any other target minimizes immediately.
            var procedure = MinimizeWithDelay(0.3f);
            StartCoroutine(procedure);
        } else {
            Minimized = true;
        }
    }

    #endregion

    #region Custom implementation

    public void Show(ProjectItem context) {
        if (context == null)
            return;

        // Switches the state to this screen first, then hands the project to the panel; a null
        // project changes nothing.
        FeaturesController.Instance.CurrentState = ScreensEnum.PROJECT_REVISINS_SCREEN;
        this.panel.Context = context;
    }

    #endregion
}

}
