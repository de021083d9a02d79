/*
 * Intercepts quitting in the Windows and macOS standalone players when the project opener asks for
 * a sync on quit. The quit is cancelled, the user is asked whether to sync, and CallAppQuit quits
 * again once syncing finishes or is declined. Any other quit, including that second one, only
 * raises OnQuit.
 */
using System;
using UnityEngine;

public partial class ApplicationQuitter : MonoBehaviour
{
    public event Action OnQuit;

    void OnApplicationQuit() {

        bool isPlayer = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.OSXPlayer;
        bool isSyncOnQuit = aux.Singleton<ProjectOpener>.Instance.IsSyncProjectOnApplicationQuit;
        if (!calledQuit && isPlayer && isSyncOnQuit) {

            Application.CancelQuit();

            Func<bool, bool> syncCallback = delegate (bool sync)
            {
                if (sync)
                {
                    aux.Singleton<ProjectOpener>.Instance.SyncProjectOnQuit(CallAppQuit);
                }
                else
                {
                    CallAppQuit();
                }
                return false;
            };

            string question = string.Format(aux.UserText.QuestionSaveProjetChanges, ProjectOpener.LoadedProjectS.Title);
            aux.Trace.Confirmation(question, aux.UserText.Sync, aux.UserText.DontSync, syncCallback);
        }
        else {
            if (OnQuit != null) {
                OnQuit();
            }
        }
    }

    private bool calledQuit;
    private void CallAppQuit()
    {
        // Set before quitting so that the re-entered handler skips the prompt.
        calledQuit = true;
        Application.Quit();
    }
}
