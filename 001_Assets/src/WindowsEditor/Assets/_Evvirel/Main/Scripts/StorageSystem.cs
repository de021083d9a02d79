/*
 * Moves the working folder to a new location. ChangeWorkingFolder clears the loaded project and
 * runs the changeWorkingFolder iterator on the progress screen, attaching error and final
 * handlers. The iterator validates the target folder, waits for ViewerMaster to check for a UNC
 * path and stop the uploader, and turns off connections over RPC. It then copies the folder with
 * RevisionControl while yielding progress. On success it stores the new folder, keeps the old one
 * in PlayerPrefs, tells the service to exit and start the viewer, and quits. Each failure reports
 * through Trace.Error and ends the iterator.
 */
using UnityEngine;
using System.Collections;

using System.IO;
using System.Collections.Generic;
using System;

using amazon.lib;

public sealed class StorageSystem : MonoBehaviour
{
    /// <summary>
    /// Yields 0 while waiting on callbacks and RevisionControl progress during the copy.
    /// </summary>
    IEnumerable<float> changeWorkingFolder(string toFolder) {

        if (DorviLin.ServiceClient.Singleton == null ||
            !DorviLin.ServiceClient.Singleton.IsConnected) {

            aux.Trace.Error(aux.UserText.DorviLinNotActive);
            yield break;
        }

        string curFolder;
        try {
            curFolder = Path.GetFullPath(vib.Utils.GlobalConfig.WorkingFolder);
            toFolder = Path.GetFullPath(toFolder);
        } catch (Exception e) {
            Debug.LogError(e.ToString());
            aux.Trace.Error(aux.UserText.PathNotValid);
            yield break;
        }
        // Targets longer than 120 characters after normalization are refused.
        int len = toFolder.Length;
        if (len > 120) {

            aux.Trace.Error(aux.UserText.PathVeryLong);
            yield break;
        }

        // For "D:\" the index is 1, and 1 + 2 equals the length 3, so a bare drive root is
        // rejected while deeper paths are longer.
        int iRoot = toFolder.IndexOf(":\\");

        if (iRoot + 2 == toFolder.Length) {

            aux.Trace.Error(aux.UserText.PathIsRoot);
            yield break;
        }

        string cur = curFolder.ToLowerInvariant();
        string next = toFolder.ToLowerInvariant();

        if (string.Equals(cur, next)) {

            aux.Trace.Error(aux.UserText.PathIncludePreviousPath);
            yield break;
        }
        // Compares the lowercased paths. If one is a prefix of the other, the leftover part must
        // contain a backslash to count as nesting. With cur "c:\work", the target "c:\work\sub"
        // leaves "\sub" and is rejected, while "c:\work2" leaves "2" and passes.
        if (cur.StartsWith(next) || next.StartsWith(cur)) {


            int lcur = cur.Length;
            int lnext = next.Length;
            bool include = false;
            if (lcur > lnext) {

                include = cur.Substring(lnext).Contains("\\");

            } else {

                include = next.Substring(lcur).Contains("\\");
            }
            if (include) {

                aux.Trace.Error(aux.UserText.PathIncludePreviousPath);
                yield break;
            }
        }

        try {

            // A target that does not exist passes; an existing one must hold no files or folders.
            if (Directory.Exists(toFolder)) {

                string[] files = Directory.GetFiles(toFolder);
                string[] dirs = Directory.GetDirectories(toFolder);
                if (files != null && files.Length > 0 || dirs != null && dirs.Length > 0) {

                    aux.Trace.Error(aux.UserText.PathNotEmpty);
                    yield break;
                }
            }

        } catch (Exception e) {

            Debug.LogError(e.ToString());
            aux.Trace.Error(aux.UserText.PathNotValid);
            yield break;

        }

        //------------------------        Валидация на не UNC-путь        ------------------------

        bool isDone = false;
        bool isUnc = false;
        // The answer only sets flags, and the loop below yields every frame until ValidateUNC has
        // called it.
        Action<string> answer = delegate (string unc) {

            if (!string.IsNullOrEmpty(unc) && unc.StartsWith(@"\\")) {
                isUnc = true;
            }
            isDone = true;
        };

        DorviLin.ViewerMaster.instance.ValidateUNC(toFolder, answer);

        while (!isDone) {
            yield return 0;
        }

        if (isUnc) {
            aux.Trace.Error(aux.UserText.PathIsNetworkPath);
            yield break;
        }

        //---------------------------------------------------------------------------------------

        isDone = false;
        // The uploader is stopped and awaited before anything is copied.
        DorviLin.ViewerMaster.instance.RequestUploaderStop(delegate () { isDone = true; });
        while (!isDone) {
            yield return 0;
        }

        if (!DorviLin.ViewerMaster.instance.IsEnableGC()) {

            aux.Trace.Error(aux.UserText.EvvirelComponetsActive);
            yield break;
        }

        // Sends false to turn connections off for the copy. OnErrorHandler sends true to turn them
        // back on.
        DorviLin.ViewerMaster.instance.appShare.rpc.action("rpcOnEnableConnect",
                DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg() {
                    asBool = new DorviLin.MsgArgBool() { val = false }
                }), DorviLin.ViewerMaster.instance.appShare, false);

        // Polls Done and yields Progress, and the using block disposes the copy handle once Done
        // is set.
        using (aux.Singleton<RevisionControl>.Instance.DirectoryCopy(curFolder, toFolder)) {
            
            while (!aux.Singleton<RevisionControl>.Instance.Done) {
                yield return aux.Singleton<RevisionControl>.Instance.Progress;
            }
        }

        amazon.lib.Result OperationResult = aux.Singleton<RevisionControl>.Instance.Result.res;
        if (OperationResult != amazon.lib.Result.OK) {
            Debug.Log(string.Format("ChangeWorkingFolder. Error: {0}", OperationResult.ToString()));
            showOperationResult(OperationResult);
            yield break;
        }

        // The previous folder is saved under "PrevWorkingFolder" before the service is told to
        // restart and the application quits.
        vib.Utils.GlobalConfig.SetWindowsWorkingFolder(toFolder);
        PlayerPrefs.SetString("PrevWorkingFolder", curFolder);
        PlayerPrefs.Save();

        DorviLin.ViewerMaster.instance.appShare.rpc.action("rpcOnExitServiceAndStartViewer", null, DorviLin.ViewerMaster.instance.appShare, false);

        Application.Quit();

        yield break;
    }

    /// <summary>
    /// Returns false only for a null or empty target. True means the move has started on the
    /// progress screen, not that it succeeded.
    /// </summary>
    public bool ChangeWorkingFolder(string toFolder) {

        if (String.IsNullOrEmpty(toFolder)) {
            return false;
        }
        aux.Singleton<ProjectOpener>.Instance.LoadedProject = null;

        amazon.lib.Result OperationResult = amazon.lib.Result.OK;
        IEnumerable<float> process = changeWorkingFolder(toFolder);
        System.Action OnFinal = delegate {
            Debug.Log("ChangeWorkingFolder, OnFinal: " + OperationResult.ToString());
            aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.PROJECTS_GALLERY_SCREEN;
        };

        // On error it breaks synchronization and sends true to turn connections back on.
        Func<MessageBoxWindow.UserDecisionEnum, bool> OnErrorHandler = (MessageBoxWindow.UserDecisionEnum result) => {

            Debug.Log("ChangeWorkingFolder, OnErrorHandler result: " + result + " OperationResult: " + OperationResult.ToString());

            if(OperationResult == amazon.lib.Result.OK) { 

                aux.Singleton<RevisionControl>.Instance.BreakSynchronization();

                DorviLin.ViewerMaster.instance.appShare.rpc.action("rpcOnEnableConnect",
                    DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg() {
                        asBool = new DorviLin.MsgArgBool() { val = true }
                    }), DorviLin.ViewerMaster.instance.appShare, false);
            }

            return false;
        };


        Debug.Log(string.Format("ChangeWorkingFolder, start {0}", toFolder));
        ui.screens.ProgressScreen.Run(
            process,
            OnErrorHandler,
            OnFinal,
            true);

        return true;
    }




    /// <summary>
    /// P4_CMD_REPLY_ERROR_2 reports the project title and the local storage path. CANCEL, OK, PAUSE
    /// and ERROR_USER_DECISION report nothing. Any other result gets a generic message and logs the
    /// stack trace when one exists. Braces are doubled so the error text stays literal if ToMessage
    /// formats it with string.Format.
    /// </summary>
    private void showOperationResult(amazon.lib.Result result) {

        if (result == amazon.lib.Result.P4_CMD_REPLY_ERROR_2) {

            string info = amazon.lib.RevisionControl.ErrorMessage
                .Replace("{", "{{")
                .Replace("}", "}}");

            string message = aux.NetworkHelper.ToMessage(result,
                aux.Singleton<ProjectOpener>.Instance.ProjectTitle,
                aux.Singleton<ProjectOpener>.Instance.LoadedProject != null ? aux.Singleton<ProjectOpener>.Instance.LoadedProject.GetProjectReference().LocalStoragePath : string.Empty,
                info);

            aux.Trace.Error(message);

        } else if (result == amazon.lib.Result.CANCEL || result == amazon.lib.Result.OK || result == amazon.lib.Result.PAUSE || result == amazon.lib.Result.ERROR_USER_DECISION) {

            //do nothing

        } else {

            string info = amazon.lib.RevisionControl.ErrorMessage
                .Replace("{", "{{")
                .Replace("}", "}}");

            string message = aux.NetworkHelper.ToMessage(result, info);

            if (!string.IsNullOrEmpty(amazon.lib.RevisionControl.StackTrace)) {
                Debug.LogErrorFormat("Error: {0}, stack trace:\n{1}", message, amazon.lib.RevisionControl.StackTrace);
            }
            aux.Trace.Error(message);
        }
    }
}
