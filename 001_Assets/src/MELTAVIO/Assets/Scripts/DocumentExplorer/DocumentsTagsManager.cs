/*
 * Keeps the set of distinct tags used across all sheets and notifies listeners when it may have
 * changed. Any add, remove or change of documents reported by RevisionControl, and any project
 * switch, triggers a full recount from SheetsHelper.GetSheets followed by OnTagsChanged, even when
 * the set comes out the same. The subscriptions are made in Awake, so both singletons must be
 * reachable by then.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using vib;
using static vib.Project;
using Object = UnityEngine.Object;


public class DocumentsTagsManager : MonoBehaviour
{
    private HashSet<string> tags;
    public event Action OnTagsChanged = () => { };

    private void Awake()
    {
        tags = ComputeTags();
        Singleton<RevisionControl>.Instance.Prj4_AddedDocuments += HandleAddedSheets;
        Singleton<RevisionControl>.Instance.Prj4_RemovedDocuments += HandleRemovedSheets;
        Singleton<RevisionControl>.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;
        Singleton<ProjectOpener>.Instance.LoadedProjectChanged += Instance_LoadedProjectChanged;
    }

    private void HandleChangedDocuments(List<DocumentChange> docChanges)
    {
        tags = ComputeTags();
        OnTagsChanged();
    }

    private void HandleAddedSheets(List<IDocument> docs)
    {
        tags = ComputeTags();
        OnTagsChanged();
    }
    private void HandleRemovedSheets(List<IDocument> docs)
    {
        tags = ComputeTags();
        OnTagsChanged();
    }

    private void Instance_LoadedProjectChanged(Project obj)
    {
        tags = ComputeTags();
        OnTagsChanged();
    }

    /// <summary>
    /// Returns the cached instance. Each recount assigns a new set, so a reference held by a caller
    /// does not see later updates.
    /// </summary>
    public HashSet<string> GetAllTags()
    {
        return tags;
    }

    /// <summary>
    /// Raises the event without recounting.
    /// </summary>
    public void FIRE_tagsChanged()
    {
        OnTagsChanged();
    }

    /// <summary>
    /// Sheets with null tags are skipped, and duplicate tags collapse in the set using the default
    /// case-sensitive string comparison.
    /// </summary>
    private HashSet<string> ComputeTags()
    {
        var sheets = SheetsHelper.GetSheets();
        var result = new HashSet<string>();

        foreach (var s in sheets)
        {
            if (s.tags == null)
                continue;

            foreach (var t in s.tags)
            {
                result.Add(t);
            }
        }
        return result;
    }
}
