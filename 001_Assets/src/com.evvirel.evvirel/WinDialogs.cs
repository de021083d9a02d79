/*
 * Wraps a native plugin's modal dialogs for choosing folders and files, saving files and videos,
 * and picking a color. Each Open method returns at once while dialogIsActive is set. Otherwise it
 * raises OnNativeDialogsVisibilityChanged(true) to block UI input, stores the caller's callback in
 * a static field and hands the native side a static handler. When the dialog closes, the native
 * code calls that handler, which clears dialogIsActive, forwards the result to the stored callback
 * and raises the visibility event with false. Because the callbacks live in shared statics, only
 * one dialog can be in progress at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using AOT;

public class NativeDialogs
{
    private const string availableQuality = "640x360 (360p);854x480 (480p);960x540 (540p);1280x720 (720p);1920x1080 (1080p)";

    /// <summary>
    /// Strings cross as UTF-16 because of CharSet.Unicode, and all entry points use the cdecl
    /// convention.
    /// </summary>
    [DllImport("PCNativeDialogs", EntryPoint = "SetLogCallback", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SetLogCallback(LogDelegate callback);

    [DllImport("PCNativeDialogs", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern void _openSelectFolderDialog(FolderSelectedDelegate folderSelectedDelegate, string parentWindowName, string defaultFolder);

    [DllImport("PCNativeDialogs", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern void _openSelectFileDialog(ItemSelectedDelegate fileSelectedDelegate,
        string[] filterNames, string[] filterValues, int filterCount, bool allowMultiSelect, string parentWindowName);

    [DllImport("PCNativeDialogs", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern void _openSaveFileDialog(ItemSaveSelectedDelegate fileSelectedDelegate,
    string tempName, string filter, string defaultExtension, string parentWindowName);

    [DllImport("PCNativeDialogs", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern void _openSaveVideoDialog(VideoSelectedDelegate fileSelectedDelegate,
    string tempName, string filter, int selectedQualityID, string parentWindowName, string selectedExtension,
        string[] quality, int qualityCount);

    [DllImport("PCNativeDialogs", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern void _openSystemColorPicker(ColorSelectedDelegate callback, string parentWindowName);

    private delegate void LogDelegate([MarshalAs(UnmanagedType.LPWStr)] string message);

    /// <summary>
    /// SizeParamIndex = 0 tells the marshaller that fileCount gives the length of filePaths.
    /// </summary>
    private delegate void ItemSelectedDelegate(int fileCount, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0, SizeConst = 0)] string[] filePaths, bool state);
    private delegate void FolderSelectedDelegate(bool state, [MarshalAs(UnmanagedType.LPWStr)] string folderPath);
    private delegate void ItemSaveSelectedDelegate(bool state, [MarshalAs(UnmanagedType.LPWStr)] string Path);
    private delegate void ColorSelectedDelegate(bool approved, int color);
    private delegate void VideoSelectedDelegate(bool state, [MarshalAs(UnmanagedType.LPWStr)] string folderPath, [MarshalAs(UnmanagedType.LPWStr)] string quality);

    private const string viewerWindowName = "Evvirel Viewer";
    private const string pluginName = "PCNativeDialogs";

    /// <summary>
    /// Guards every Open method; it is set when a dialog opens and cleared in each result handler.
    /// </summary>
    static bool dialogIsActive;

    /// <summary>
    /// Built on the first video dialog; each value is the index of its title in the quality array
    /// sent to native code, so the two orders must match.
    /// </summary>
    static Dictionary<string, int> resolutionIDByTitle;

    /// <summary>
    /// Public and reassignable; by default it makes UIHelper ignore input while a dialog is shown.
    /// </summary>
    public static System.Action<bool> OnNativeDialogsVisibilityChanged = delegate(bool isVisilbe) {
        UIHelper.IgnoreInput = isVisilbe;
    };

    static System.Action<bool, int> onFinishColorSelectingCallback;
    /// <summary>
    /// No-op defaults let the handlers invoke these without a null check; the color callback starts
    /// null, hence the check in OnColorSelected.
    /// </summary>
    static System.Action<bool, string[]> onFinishFileSelectingCallback = delegate(bool a, string[] b) {};
    static System.Action<bool, string> onFinishFileSavingCallback = delegate(bool a, string b) {};
    static System.Action<bool, string> onFinishVideoCallback = delegate(bool a, string b) {};
    static System.Action<bool, string> onFinishFolderSelectingCallback = delegate(bool a, string b) {};

    #region PC

    /// <summary>
    /// Reached from OpenSelectFileDialog after the guard is set and the callback stored; it raises
    /// the visibility event a second time.
    /// </summary>
    static void OpenSelectFileDialogPC(System.Action<bool, string[]> callback, Dictionary<string, string> filter, bool allowMultiSelect)
    {
        OnNativeDialogsVisibilityChanged(true);
        // Flattens the filter map into parallel name and pattern arrays, for example Images mapped
        // to *.png becomes names [Images], values [*.png] and a count of 1.
        string[] filterNames = new string[filter.Count];
        string[] filterValues = new string[filter.Count];
        int key = 0;
        foreach (var pair in filter.Keys)
        {
            filterNames[key] = pair;
            filterValues[key++] = filter[pair];
        }
        _openSelectFileDialog(OnFileSelected, filterNames, filterValues, key, allowMultiSelect, viewerWindowName);
    }

    #endregion

    public static void OpenColorPicker(System.Action<bool, int> callback)
    {
        if (dialogIsActive)
            return;
        OnNativeDialogsVisibilityChanged(true);
        dialogIsActive = true;
        onFinishColorSelectingCallback = callback;
        _openSystemColorPicker(OnColorSelected, viewerWindowName);
    }

    public static void OpenSelectFileDialog(System.Action<bool, string[]> callback, Dictionary<string, string> filter, bool allowMultiSelect)
    {
        if (dialogIsActive)
            return;

        OnNativeDialogsVisibilityChanged(true);
        dialogIsActive = true;
        onFinishFileSelectingCallback = callback;
        // Null or empty filters become a single entry that matches every file.
        if (filter == null || filter.Count == 0)
            filter = new Dictionary<string, string>() { { "*.*", "*.*" } };
        OpenSelectFileDialogPC(callback, filter, allowMultiSelect);
    }

    public static void OpenSelectFolderDialog(string defaultFolder, System.Action<bool, string> callback)
    {
        if (dialogIsActive)
            return;

        OnNativeDialogsVisibilityChanged(true);
        dialogIsActive = true;
        onFinishFolderSelectingCallback = callback;
        // The log callback is registered before the folder dialog opens; messages it receives are
        // discarded.
        SetLogCallback(LogHandler);
        _openSelectFolderDialog(OnFolderSelected, viewerWindowName, defaultFolder);
    }

    public static void OpenSaveFileDialog(System.Action<bool, string> callback, string tempName, string filter, string defaultExtension = null)
    {
        if (dialogIsActive)
            return;

        OnNativeDialogsVisibilityChanged(true);
        dialogIsActive = true;
        onFinishFileSavingCallback = callback;
        // Null is replaced with an empty string before it is passed to native code.
        if (defaultExtension == null)
            defaultExtension = string.Empty;
        _openSaveFileDialog(OnSaveFileSelected, tempName, filter, defaultExtension, viewerWindowName);
    }

    public static void OpenSaveVideoDialog(System.Action<bool, string> callback, string tempName, string filter, string defaultExtension = null)
    {
        if (dialogIsActive)
            return;

        // Unlike the other Open methods, input is blocked before the resolution table is built and
        // before dialogIsActive is set.
        OnNativeDialogsVisibilityChanged(true);

        if (defaultExtension == null)
            defaultExtension = string.Empty;

        if (resolutionIDByTitle == null)
        {
            resolutionIDByTitle = new Dictionary<string, int>();
            resolutionIDByTitle.Add("640x360 (360p)", 0);
            resolutionIDByTitle.Add("854x480 (480p)", 1);
            resolutionIDByTitle.Add("960x540 (540p)", 2);
            resolutionIDByTitle.Add("1280x720 (720p)", 3);
            resolutionIDByTitle.Add("1920x1080 (1080p)", 4);
        }

        dialogIsActive = true;
        onFinishVideoCallback = callback;

        // The current setting picks the preselected entry: a setting whose string is "1280x720
        // (720p)" gives ID 3. A string outside the five titles makes the indexer throw
        // KeyNotFoundException.
        settings.Paramerters.VideoResolutionEnum currentResolution = aux.Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution;
        string videoResolutionString = DropDownList.ResolutionListBuilder.videoResolutionEnum2string(currentResolution);
        int resolutionID = resolutionIDByTitle[videoResolutionString];

        string[] quality = {"640x360 (360p)", "854x480 (480p)", "960x540 (540p)", "1280x720 (720p)", "1920x1080 (1080p)"};

        // The count 5 is the length of quality.
        _openSaveVideoDialog(OnVideoSelected, tempName, filter, resolutionID, viewerWindowName, defaultExtension, quality, 5);
    }

#region Callbacks
    /// <summary>
    /// MonoPInvokeCallback marks these static methods so they can be passed to native code as
    /// callbacks on AOT platforms such as IL2CPP.
    /// </summary>
    [MonoPInvokeCallback(typeof(LogDelegate))]
    static void LogHandler(string message)
    {
    }

    [MonoPInvokeCallback(typeof(VideoSelectedDelegate))]
    static void OnSaveFileSelected(bool state, string path)
    {
        // Null paths reach the callback as an empty string; state tells whether the user
        // confirmed.
        if (path == null)
            path = string.Empty;
        dialogIsActive = false;
        UnityEngine.Debug.Log(string.Format("SaveFileSelected State {0} Path {1}", state, path));
        onFinishFileSavingCallback(state, path);
        OnNativeDialogsVisibilityChanged(false);
    }

    [MonoPInvokeCallback(typeof(ItemSelectedDelegate))]
    static void OnFileSelected(int fileCount, string[] path, bool state)
    {
        // On cancel the callback receives false and a null array, whatever the native side sent.
        if (!state)
            path = null;
        dialogIsActive = false;
        UnityEngine.Debug.Log(string.Format("native filedialog result: {0}, path: {1}", state, path));
        onFinishFileSelectingCallback(state, path);
        OnNativeDialogsVisibilityChanged(false);
    }

    [MonoPInvokeCallback(typeof(ItemSelectedDelegate))]
    static void OnFolderSelected(bool state, string path)
    {
        // The same holds for folders: cancel yields false and a null path.
        if (!state)
            path = null;
        dialogIsActive = false;
        UnityEngine.Debug.Log("native filedialog result: " + state + ", path: " + path);
        onFinishFolderSelectingCallback(state, path);
        OnNativeDialogsVisibilityChanged(false);
    }

    [MonoPInvokeCallback(typeof(VideoSelectedDelegate))]
    static void OnVideoSelected(bool state, string path, string quality)
    {
        if (path == null)
            path = string.Empty;
        // Logs the resolution before the user's choice is applied.
        UnityEngine.Debug.Log(string.Format("Set Video resolution: {0} returned quality: {1}", aux.Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution, quality));
        dialogIsActive = false;

        // The returned quality title is mapped back to the setting; None, for an unrecognized
        // title, leaves the current resolution unchanged.
        settings.Paramerters.VideoResolutionEnum selectedResolution = DropDownList.ResolutionListBuilder.string2videoResolutionEnum(quality);
        if (selectedResolution != settings.Paramerters.VideoResolutionEnum.None)
        {
            aux.Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution = selectedResolution;
        }

        onFinishVideoCallback(state, path);
        OnNativeDialogsVisibilityChanged(false);
    }

    [MonoPInvokeCallback(typeof(ItemSelectedDelegate))]
    static void OnColorSelected(bool approved, int color)
    {
        // Unlike the other handlers, input is restored before the callback runs.
        dialogIsActive = false;
        OnNativeDialogsVisibilityChanged(false);
        // X8 prints the color as eight hex digits.
        UnityEngine.Debug.Log("native color picker approved: " + approved + ", color: 0x" + color.ToString("X8"));
        if (onFinishColorSelectingCallback != null)
            onFinishColorSelectingCallback(approved, color);
    }

    #endregion
}
