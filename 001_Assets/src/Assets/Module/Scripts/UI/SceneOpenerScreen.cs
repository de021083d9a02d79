/*
 * Opens projects from URLs passed in at start-up or later. In debug builds, key 1 also re-enters
 * the scene screen.
 */
using UnityEngine;
using System;
using iGUI;

using application.logic;

public sealed class SceneOpenerScreen : MonoBehaviour
{
    /// <summary>
    /// Hands out the stored URL once. Reading it clears and saves the key, so a second call returns
    /// an empty string.
    /// </summary>
    static public string GetStartUrl()
    {
        // get URL
        string raw = PlayerPrefs.GetString("url");
        Debug.Log("PlayerPrefs > raw  URL: " + raw);
        if (string.IsNullOrEmpty(raw))
            return string.Empty;

        PlayerPrefs.SetString("url", String.Empty); // clear the URL
        PlayerPrefs.Save();

        return raw;
    }

    // Call from .mm in iOS when URL REceived > inputUrl from iOS
    public void ReceivedOpenUrl(string url)
    {
        Debug.Log("RECEIVED Open Url: " + url);

        // The loaded project is cleared before the new reference is opened; StartAppWithUrl skips
        // this step.
        aux.Singleton<ProjectOpener>.Instance.LoadedProject = null;
        aux.Singleton<ProjectOpener>.Instance.Open(String.Empty, new vib.ProjectReference(url));
    }

    public void StartAppWithUrl(string url)
    {
        Debug.Log("Start application with Url: " + url);

        aux.Singleton<ProjectOpener>.Instance.Open(String.Empty, new vib.ProjectReference(url));
    }

    void Update()
    {
        // Key handling is skipped while any input field has focus, and in non-debug builds.
        if (aux.UnityHelpers.AreAnyInputFieldFocused) // hack not to use input when name of thevr item is edited
            return;

        if (!Debug.isDebugBuild) // For development
            return;

        if(Input.GetKeyUp(KeyCode.Alpha1))
        {
            // Setting INITIALIZATiON first means the state really changes twice, even when
            // SCENE_SCREEN is already current.
            aux.Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.INITIALIZATiON;
            aux.Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
        }
    }
}
