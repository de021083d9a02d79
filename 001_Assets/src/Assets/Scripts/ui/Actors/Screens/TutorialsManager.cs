/*
 * Reacts to every transition into the tutorial screen. If the show-on-startup setting is off, it
 * skips straight to the scene with the issue tracker. Otherwise it restores the navigation
 * tutorial.
 */
using aux;
using application.logic;
using UnityEngine;
using System.Collections;
using ui.common;
using Screen = ui.common.Screen;
using settings;

namespace ui.screens
{
    public sealed class TutorialsManager: MonoBehaviour
    {
        void Awake(){
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        private Screen CurrentTutorial{
            get
            { 
                return Singleton<NavigationTutorialScreen>.Instance;
            }
        }

        void ProcessStateChanging(ScreensEnum from, ScreensEnum to){
            if(to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;
            
            if(to != ScreensEnum.TUTORIAL_SCREEN)
                return;
            if(!Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup){
                // The scene is opened after the current frame ends, not inside the state change
                // handler.
                StartCoroutine(ChaangeState());
            }else{
                CurrentTutorial.Minimized = false;
            }
        }

        IEnumerator ChaangeState(){
            yield return new WaitForEndOfFrame();
            Singleton<SceneScreen>.Instance.OpenWithIssueTracker();
        }
    }
}
