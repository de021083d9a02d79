/*
 * Filters the project gallery by a single storage choice taken from a combo box. Selecting an item
 * sets StorageFiler, whose setter raises OnStorageFilerChanged and then tells the base filter to
 * rerun MatchFilter over the elements; that handler saves the choice to PlayerPrefs and syncs the
 * combo box. Matching a cloud project under the Active choice also hides the local copies detached
 * from it. Start must subscribe both handlers before assigning Active, so the initial choice is
 * saved and shown.
 */
using System;
using UnityEngine;
using aux;

namespace ui.screens.gallery.mvc {

public sealed class ProjectFilters: GalleryFilters {

    [SerializeField]
    private ui.common.ExpandableComboBox storageFilterComboBox;

    #region Custom implementation

    const string ProjectStorageFilterKey = "ProjectsScreen.StorageFilterKey";
    private event Action<StorageFilerEnum> OnStorageFilerChanged;

    private StorageFilerEnum StorageFiler {
        get { return _storageFiler; }
        set {
            // Assigning the current value does nothing. This also ends the loop if syncing the
            // combo box raises its selection event again.
            if(_storageFiler == value)
                return;

            _storageFiler = value;

            if(OnStorageFilerChanged != null)
                OnStorageFilerChanged(_storageFiler);

            FireOnFilterValueChanged();
        }
    }

    public override bool AreFiltersPresent { get { return true; } }
    /// <summary>
    /// Only Cloud, Local, Shared and Inactive count as an active filter; None and the Active choice
    /// do not.
    /// </summary>
    public override bool IsActive { get { return StorageFiler != StorageFilerEnum.None && StorageFiler != StorageFilerEnum.Active; } }
    
    public override string NoMatchesFoundMessage { get { return base.NoMatchesFoundMessage; } }

    #region Filter values

    /// <summary>
    /// Starts at None, so the assignment of Active in Start always differs and fires the change.
    /// </summary>
    private StorageFilerEnum _storageFiler = StorageFilerEnum.None;

    private enum StorageFilerEnum {
        None = -1,
        Active = 0,
        Cloud = 1,
        Local = 2,
        Shared = 3,
        Inactive = 4
    }

    #endregion
    #region Filter implementation

    public override bool MatchFilter(GalleryElementModel item) {
        ProjectElementModel projectModel = (item as ProjectElementModel);
        // Non-project elements and models without a project never match.
        if(projectModel == null || projectModel.Project == null)
            return false;

        var project = projectModel.Project;

        switch(StorageFiler) {
            case StorageFilerEnum.Local: {
                    // Any non-cloud project matches, including detached copies.
                    return !project.IsCloud;
                }
            case StorageFilerEnum.Cloud: {
                    // Cloud and Shared differ only in Reference.IsLocalStorage. Both exclude
                    // archived or suspended projects and projects without a Reference.
                    return project.IsCloud && project.Reference != null && !project.Reference.IsLocalStorage && !project.CloudArchived && !project.CloudSuspended;
                }
            case StorageFilerEnum.Shared: {
                    return project.IsCloud && project.Reference != null && project.Reference.IsLocalStorage && !project.CloudArchived && !project.CloudSuspended;
                }
            case StorageFilerEnum.Inactive: {
                    // Archived or suspended projects appear only to users whose cloud access is
                    // Admin.
                    return project.CloudAccess == amazon.lib.ProjectAccess.Admin && (project.CloudArchived || project.CloudSuspended);
                }
            case StorageFilerEnum.Active: {
                    //
                    // Since we deleting source project after detaching procedure
                    // we should hide just-created local project with the same name.
                    //
                    if(project.IsCloud) {
                        if(project.CloudArchived || project.CloudSuspended)
                            return false;

                        // Matching a live cloud project hides every detached copy that records
                        // this project's Id as its IdBeforeDetaching.
                        HideDetachedInstances(projectModel);
                        return true;
                    }

                    if(!project.HadBeenDetached)
                        return true;

                    // A detached local copy stays visible only while no gallery element is found
                    // under its bucketNameBeforeDetaching.
                    GalleryElementModel cloudModel = projectModel.Controller.Find(project.Parameters.bucketNameBeforeDetaching);
                    return cloudModel == null;
                }
            default: {
                    // None and any unknown value match nothing.
                    return false;
                }
        }
    }

    void HideDetachedInstances (ProjectElementModel model) {
        if (model == null)
            return;

        Predicate<GalleryElementModel> predicate = (element) => {
            var projectModel = element as ProjectElementModel;
            if(projectModel == null)
                return false;

            if(!projectModel.Project.HadBeenDetached || projectModel.Project.IdBeforeDetaching != model.Id)
                return false;

            return true;
        };

        var controller = model.Controller;
        var detachedProject = controller.FindAll(predicate);

        if(detachedProject == null || detachedProject.Count == 0)
            return;

        foreach(var elementToHide in detachedProject) {
            controller.HideElement(elementToHide);
        }
    }
    
    #endregion
    #region Unity callbacks

    protected override void Awake() {
        base.Awake();
    }

    protected override void Start() {
        base.Start();
        
        this.storageFilterComboBox.Items.OnSelectedItemChanged += delegate(common.RadioGroupItem item) {
            // A null selection maps to -1, which is None.
            this.StorageFiler = (StorageFilerEnum)(item != null ? item.Id : -1);
        };

        // Stores the numeric value under ProjectStorageFilterKey and selects the matching combo
        // item; for example, Shared stores 3.
        OnStorageFilerChanged += (StorageFilerEnum storage) => {
            int value = (int)storage;
            PlayerPrefs.SetInt(ProjectStorageFilterKey, value);
            this.storageFilterComboBox.Items.SelectedItemId = value;
        };

        StorageFiler = StorageFilerEnum.Active;
    }

    #endregion
    #endregion
} // ProjectFilters  

}
