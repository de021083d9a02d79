/*
 * Opens a project and then selects one of its markers, either on request or from -projectID= and
 * -markerID= command-line arguments read once on the first Update. Singleton events subscribed in
 * Awake drive three flags: a finished project load sets projectLoadedSuccessful and clears
 * projectLoading, and added markers set markersLoaded. OpenMarker waits for sign-in while
 * authorization is still needed. OpenMarkerRoutine then runs OpenProjectRoutine to completion
 * before SelectMarker waits for the markers and opens the match.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using application.logic;
using aux;
using ui.screens;
using UnityEngine;
using vib;
using Project = vib.Project;

public class RemoteNotificationsManager : MonoBehaviour
{

    bool projectLoading;
    bool projectLoadedSuccessful;
    bool markersLoaded;
    bool triedToSimulate;

    void Awake()
    {
        Singleton<FeaturesController>.Instance.CurrentStateChanged += InstanceOnCurrentStateChanged;
        Singleton<ProjectOpener>.Instance.AfterLoad += AfterProjectLoaded;
        Singleton<Markers2>.Instance.OnMarkersAdded += InstanceOnMarkersAdded;
    }

    void Start()
    {
        
    }

    void SimulateNotificationThroughCMD()
    {
        string[] args = System.Environment.GetCommandLineArgs ();

        var projectId = String.Empty;
        var markerId = String.Empty;

        foreach(var value in args)
        {
            // Each argument is searched for both keys, and the capture stops at &, # or a space,
            // so "-projectID=42" yields "42"; a later matching argument overwrites an earlier one.
            var projectIdMatch = Regex.Match(value, "-projectID=(?<projectID>[^&# ]*)");
            var projectIdGroup = projectIdMatch.Groups["projectID"];
            if (projectIdGroup.Success) projectId = projectIdGroup.Value;

            var markerIdMatch = Regex.Match(value, "-markerID=(?<markerID>[^&# ]*)");
            var markerIdGroup = markerIdMatch.Groups["markerID"];
            if (markerIdGroup.Success) markerId = markerIdGroup.Value;
        }

        // Both ids must be non-empty; an argument like "-markerID=" matches with an empty capture
        // and is ignored here.
        if (!string.IsNullOrEmpty(markerId) && !string.IsNullOrEmpty(projectId))
        {
            OpenMarker(projectId, markerId);
        }
    }

    void Update()
    {
        // The flag limits the command-line check to the first Update call.
        if (!triedToSimulate)
        {
            SimulateNotificationThroughCMD();
            triedToSimulate = true;
        }

    }

    void InstanceOnCurrentStateChanged(ScreensEnum screensEnum, ScreensEnum @enum)
    {

    }

    public void OpenMarker(string projectID, string markerID)
    {
        Debug.Log(String.Format("Handling received project {0} and marker {1}", projectID, markerID));
        if (!Singleton<RevisionControl>.Instance.NeedAuthorization)
        {
            StartCoroutine(OpenMarkerRoutine(projectID, markerID));
        }
        else
        {
            // not signed in (yet): the project and issue open once the user has signed in (a ticket is set)
            Action<amazon.lib.ITicket> afterSignIn = null;
            // The delegate is declared before it is assigned so the lambda can unsubscribe itself.
            // A ticket change that still leaves authorization required is ignored and keeps the
            // handler subscribed.
            afterSignIn = ticket =>
            {
                if (Singleton<RevisionControl>.Instance.NeedAuthorization)
                    return;
                Singleton<RevisionControl>.Instance.TicketChanged -= afterSignIn;
                StartCoroutine(OpenMarkerRoutine(projectID, markerID));
            };
            Singleton<RevisionControl>.Instance.TicketChanged += afterSignIn;
        }
    }

    IEnumerator OpenMarkerRoutine(string projectID, string markerID)
    {
       // Cleared before the project opens so that SelectMarker only proceeds on markers added
       // during this load.
       markersLoaded = false;

        yield return StartCoroutine(OpenProjectRoutine(projectID));

        // If the load is still flagged as running, or never reported success through
        // AfterProjectLoaded, the routine ends without selecting a marker.
        if (projectLoading || !projectLoadedSuccessful)
        {
            Debug.LogWarning(String.Format("Could not load project with id {0}", projectID));
            yield break;
        }

        Debug.LogWarning("Selecting marker :" + markerID);

        yield return StartCoroutine(SelectMarker(markerID));

        Debug.LogWarning("End");
    }

    IEnumerator OpenProjectRoutine(string projectID)
    {
        var projectTitle = string.Empty;

        // AfterProjectLoaded clears this flag when the opener reports the loaded project.
        projectLoading = true;
        if (!Singleton<ProjectOpener>.Instance.Open(projectTitle, projectID))
        {
            projectLoading = false;
            projectLoadedSuccessful = false;
            yield return null;
        }

        // Polls once per frame until the opener is no longer busy.
        while (Singleton<ProjectOpener>.Instance.Buzy)
        {
            yield return null;
        }
        
        yield return null; 
    }
    IEnumerator SelectMarker(string markerID)
    {
        Debug.LogWarning("Project Loaded!!! 101010101");

        Singleton<SceneScreen>.Instance.OpenWithIssueTracker();

        yield return null;
        
        // Waits, one frame at a time, for the Markers2 event handled by InstanceOnMarkersAdded.
        while(!markersLoaded)
        {
            yield return null;
        }
        
        foreach (var marker in Singleton<Markers2>.Instance.markers)
        {
            Debug.Log(String.Format("Marker ID {0} Guid {1}", marker.data.Id, marker.data.GUID));
            // The id must equal the GUID's ToString text exactly; every marker that matches is
            // opened.
            if (marker.data.GUID.ToString() == markerID)
            {
                Singleton<GUIMarkers>.Instance.OpenMarkersAndPanels(marker, true, false);
            }
        }
    }

    void AfterProjectLoaded(Project project)
    {
        projectLoadedSuccessful = true;
        projectLoading = false;
    }

    void InstanceOnMarkersAdded(System.Collections.Generic.List<MarkerComponent> markerComponents)
    {
        markersLoaded = true;
    }
}
