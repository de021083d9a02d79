/*
 * About screen. It picks the logo by server mode and shows the standalone area only on Windows and
 * macOS players or editors. The update check is enabled only on Windows builds that are not
 * binary-consolidated. The screen minimizes whenever the app moves to another screen, except for
 * message and modal boxes.
 */
using ui.common;
using UnityEngine;

using application.logic;
using aux;
using config;
using settings;

public class AboutWindow : ui.common.Screen {
    [SerializeField]
    private Element closeButton;
    [SerializeField]
    private Area standalongGroup;       //lAboutArea
    [SerializeField]
    private Element connectionRights;  //lblConnectionRights
    [SerializeField]
    private Element checkForUpdatesElement; //lblCheckForUpdates
    [SerializeField]
    private iGUI.iGUIImage aboutLogo;
    [SerializeField]
    private Texture2D logoTexture;
    [SerializeField]
    private Texture2D logoTextureEnterprise;



    protected override void Start() {
        base.Start();
        // The close button is optional; clicking it reverts FeaturesController's state.
        if (closeButton) closeButton.clickCallback += () => FeaturesController.Instance.RevertState();

        connectionRights.Title = UserText.ConnectionRights;
        aboutLogo.image = StartupSettings.ServerMode == ServerModeEnum.Enterprise ? logoTextureEnterprise : logoTexture;

        bool isStandaloneWin =
            Application.platform == RuntimePlatform.WindowsPlayer ||
            Application.platform == RuntimePlatform.WindowsEditor;

        bool isStandaloneMac =
            Application.platform == RuntimePlatform.OSXPlayer ||
            Application.platform == RuntimePlatform.OSXEditor;

        //only on standalone mode
        standalongGroup.setEnabled(isStandaloneWin || isStandaloneMac);
        checkForUpdatesElement.setEnabled(!StartupSettings.IsBinaryConsolidated && isStandaloneWin);
        checkForUpdatesElement.clickCallback += this.HandleCheckForUpdatesClick;

    }

    private void HandleCheckForUpdatesClick() {
        // In the editor, the click does nothing.
        if (!Application.isEditor) {
            Updater.Instance.StartTestFotUpdate(false, true);
        }
    }

    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
        // Message and modal boxes leave Minimized unchanged, so this screen keeps its current
        // state under them.
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) return;
        Minimized = !(to == ScreensEnum.ABOUT_SCREEN);
    }
    
}
