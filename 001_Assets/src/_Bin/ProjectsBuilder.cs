/*
 * Fills the project gallery from RevisionControl. BuildInternal requests the project list, and
 * after Connect the added, removed and changed project events keep the gallery models in step.
 * Each ProjectItem becomes a ProjectElementModel that the Controller finds by its Id. Connect and
 * Disconnect must be called in pairs, because each Connect attaches the handlers again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static amazon.lib.RevisionControl;
using aux;
using UnityEngine;

namespace ui.screens.gallery.mvc {

public sealed class ProjectsBuilder: GalleryElemetsBuilder {

    #region Custom implementation

    public override string NoElementsMessage { get { return UserText.YouDontHaveAnyProjects; } }
    #region Subscribing
    
    public override void Connect() {
        base.Connect();
        RevisionControl.Instance.AddedProjects += Add;
        RevisionControl.Instance.RemovedProjects += Remove;
        RevisionControl.Instance.ChangedProjects += Change;
    }

    public override void Disconnect() {
        base.Disconnect();
        RevisionControl.Instance.AddedProjects -= Add;
        RevisionControl.Instance.RemovedProjects -= Remove;
        RevisionControl.Instance.ChangedProjects -= Change;
    }

    #endregion
    #region Logic

    protected override void BuildInternal() {
        Debug.Log("------------------------------\n request to build projects....");
        // Only starts the request; the returned worker is kept in BuildWorker.
        BuildWorker = RevisionControl.Instance.RequestProjectList();
    }

    private bool Add(ProjectItem project) {
        if(project == null) {
            return false;
        }

        string projectId = project.Id;
        // Projects without an Id, or whose Id is already in the gallery, are skipped, so repeated
        // events never create duplicate tiles.
        if(string.IsNullOrEmpty(projectId) || Controller.Find(projectId) != null) {
            return false;
        }

        ProjectElementModel model = new ProjectElementModel(project, Controller, this.elementViewPrefab);

        if(model == null) {
            return false;
        }

        return Controller.AddItem2Gallery(model);
    }

    /// <summary>
    /// Add returns bool, so it cannot be passed to List.ForEach as an Action; this wrapper discards
    /// the result. Change2 does the same for Change.
    /// </summary>
    private void Add2(ProjectItem project) {
        Add(project);
    }

    private void Add(List<ProjectItem> projects) {
        projects.ForEach(Add2);
    }

    private void Remove(List<ProjectItem> projects) {
        foreach(ProjectItem project in projects) {
            GalleryElementModel element = Controller.Find(project.Id);
            if(element == null) {
                // A project that cannot be found is only logged, and the loop continues with the
                // rest.
                UnityEngine.Debug.LogWarning("Can't find and remove project from gallery: " + project.Id + ", Title: " + project.Title);
            } else {
                Controller.RemoveElement(element);
            }
        }
    }

    /// <summary>
    /// Replaces the project on an existing model; a change for an Id not in the gallery is ignored
    /// rather than added.
    /// </summary>
    private bool Change(ProjectItem project) {
        ProjectElementModel model = Controller.Find(project.Id) as ProjectElementModel;

        if(model == null) {
            return false;
        }

        model.Project = project;
        return true;
    }

    private void Change2(ProjectItem project) {
        Change(project);
    }

    private void Change(List<ProjectItem> projects) {
        projects.ForEach(Change2);
    }

    private IList<T> Where<T>(ICollection<T> collection, Func<T, bool> predicate) {
        if(collection == null || collection.Count == 0)
            return null;

        if(predicate == null)
            return collection.ToList();

        List<T> list = new List<T>(collection.Count);
        foreach(var each in collection) {
            if(!predicate(each))
                continue;

            list.Add(each);
        }
        return list;
    }

    #endregion

    #endregion
} // ProjectsBuilder

}
