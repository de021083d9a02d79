/*
 * Renders one project tile in the gallery by turning a model's two flag sets into visible
 * controls. Refresh is the entry point: it sets the holder and status button styles, then picks
 * one of three layouts (action menu, edit mode or normal) from the project flags. Awake forwards
 * each control's click to a public event. Reset disables the edit container and drops every event
 * subscriber, so nothing attached before it reacts to later clicks. RefreshTooltip and
 * RefreshStatus only change text.
 */
using iGUI;
using System;
using ui.common;
using UnityEngine;
using aux;

namespace ui.screens.gallery.mvc {
public sealed class ProjectElementView: GalleryElementView {

    #region Custom editor

    /// <summary>
    /// Status button; Refresh blocks it unless an update is available and takes its style from
    /// StatusStyleState.
    /// </summary>
    [SerializeField]
    private MultistateButton statusElement;

    [SerializeField]
    private Area editContainer;

    [SerializeField]
    private Area readonlyElement;

    [SerializeField]
    private Area editButton;

    [SerializeField]
    private Area editMenu;

    [SerializeField]
    private Area deleteElement;

    [SerializeField]
    private Area deleteFromCloudElement;

    [SerializeField]
    private Area clearCacheElement;

    [SerializeField]
    private Area unsubscribeElement;

    [SerializeField]
    private Area loadCacheElement;

    [SerializeField]
    private Area duplicateElement;

    #endregion

#region GUI control

protected override void Awake() {
    base.Awake();
    // Each handler checks for null, so a click with no subscriber does nothing; the handlers are
    // bound once here, while the subscribers change through Reset.
    statusElement.clickCallback += () => { if(OnStatusWasClicked != null) OnStatusWasClicked(); };
    editButton.clickCallback += () => { if(OnEditWasClicked != null) OnEditWasClicked(); };
    deleteElement.clickCallback += () => { if(OnDeleteWasClicked != null) OnDeleteWasClicked(); };
    // The cloud delete control raises the same OnDeleteWasClicked as the local one, and Refresh's
    // menu layout enables at most one of the two, because they depend on opposite values of the
    // Cloud flag.
    deleteFromCloudElement.clickCallback += () => { if(OnDeleteWasClicked != null) OnDeleteWasClicked(); };
    clearCacheElement.clickCallback += () => { if(OnClearCacheWasClicked != null) OnClearCacheWasClicked(); };
    unsubscribeElement.clickCallback += () => { if(OnUnsubscribeWasClicked != null) OnUnsubscribeWasClicked(); };
    loadCacheElement.clickCallback += () => { if(OnLoadCasheWasClicked != null) OnLoadCasheWasClicked(); };
    duplicateElement.clickCallback += () => { if(OnDuplicateWasClicked != null) OnDuplicateWasClicked(); };
    editContainer.clickCallback += () => { };
}
#endregion

#region Custom implementation
public event Action OnStatusWasClicked;
public event Action OnEditWasClicked;
public event Action OnDeleteWasClicked;
public event Action OnClearCacheWasClicked;
public event Action OnUnsubscribeWasClicked;
public event Action OnLoadCasheWasClicked;
public event Action OnDuplicateWasClicked;

public override void Reset() {
    base.Reset();

    editContainer.setEnabled(false);
    statusElement.CurrentState = (int)StyleState.Passive;

    // Clearing the events drops every handler attached before the reset, so later clicks reach
    // only subscribers added afterwards.
    OnStatusWasClicked = null;
    OnEditWasClicked = null;
    OnDeleteWasClicked = null;
    OnClearCacheWasClicked = null;
    OnUnsubscribeWasClicked = null;
    OnLoadCasheWasClicked = null;
    OnDuplicateWasClicked = null;
}

private void ActivateNormalMode() {
    editContainer.setEnabled(false);
}

/// <summary>
/// With true the edit button is shown and the read-only marker hidden; with false it is the
/// reverse. Refresh passes whether any menu action could apply.
/// </summary>
private void ActivateEditMode(bool cantEdit) {
    editMenu.enabled = false;
    readonlyElement.enabled = !cantEdit;
    editButton.enabled = cantEdit;
    editContainer.setEnabled(true);
}

private void ActivateEditModeMenu(bool canDelete,
                                  bool canClearCache,
                                  bool canUnsubscribe,
                                  bool canLoadCache,
                                  bool canDeleteFromCloud,
                                  bool canExport) {
    // The menu layout hides both the edit button and the read-only marker, enables each action by
    // its own flag, then shows the container.
    editMenu.enabled = true;
    readonlyElement.enabled = false;
    editButton.enabled = false;

    deleteElement.setEnabled(canDelete);
    deleteFromCloudElement.setEnabled(canDeleteFromCloud);
    clearCacheElement.setEnabled(canClearCache);
    unsubscribeElement.setEnabled(canUnsubscribe);
    loadCacheElement.setEnabled(canLoadCache);
    duplicateElement.setEnabled(canExport);

    editContainer.setEnabled(true);
}

public void Refresh(GalleryElementModel.VisualStateEnum state1,
                    ProjectElementModel.ProjectElementStateEnum state2) {

    // Only adds the Selected style; without Loaded this method leaves Holder's style as it was.
    if(state2.Has(ProjectElementModel.ProjectElementStateEnum.Loaded)) {
        Holder.CurrentState = (int)StyleState.Selected;
    }

    statusElement.Blocked = !state2.Has(ProjectElementModel.ProjectElementStateEnum.UpdateAvailable);
    statusElement.CurrentState = StatusStyleState(state1, state2);

    // Menu takes priority over Edit, so an element with both flags gets the action menu.
    if(state2.Has(ProjectElementModel.ProjectElementStateEnum.Menu)) {
        // Every menu action also requires the project not to be Loaded, so a loaded project's menu
        // has all actions disabled.
        bool defferent = !state2.Has(ProjectElementModel.ProjectElementStateEnum.Loaded);
        bool loadCache = state2.Has(ProjectElementModel.ProjectElementStateEnum.LoadCache);
        // Deletable is split by Cloud: with Cloud only the cloud delete is enabled, without it
        // only the local delete. Example: Deletable|Cloud and not Loaded gives deleteCloud true
        // and deleteLocal false.
        bool deleteLocal = state2.Has(ProjectElementModel.ProjectElementStateEnum.Deletable) && !state2.Has(ProjectElementModel.ProjectElementStateEnum.Cloud);
        bool deleteCloud = state2.Has(ProjectElementModel.ProjectElementStateEnum.Deletable) && state2.Has(ProjectElementModel.ProjectElementStateEnum.Cloud);
        bool cache = state2.Has(ProjectElementModel.ProjectElementStateEnum.ClearCachable);
        bool unsubscribe = state2.Has(ProjectElementModel.ProjectElementStateEnum.Unsubscribable);
        bool exportProj = state2.Has(ProjectElementModel.ProjectElementStateEnum.Duplicatable);
        ActivateEditModeMenu(defferent && deleteLocal, defferent && cache, defferent && unsubscribe, defferent && loadCache, defferent && deleteCloud, defferent && exportProj);
    } else if(state2.Has(ProjectElementModel.ProjectElementStateEnum.Edit)) {
        // Duplicatable is not counted here, so in edit mode a project whose only action is
        // duplicating shows the read-only marker rather than the edit button.
        bool hasEditMenu = state2.Has(ProjectElementModel.ProjectElementStateEnum.Deletable)
                           || state2.Has(ProjectElementModel.ProjectElementStateEnum.ClearCachable)
                           || state2.Has(ProjectElementModel.ProjectElementStateEnum.Unsubscribable)
                           || state2.Has(ProjectElementModel.ProjectElementStateEnum.LoadCache);
        hasEditMenu &= !state2.Has(ProjectElementModel.ProjectElementStateEnum.Loaded);
        ActivateEditMode(hasEditMenu);
    } else {
        ActivateNormalMode();
    }
}   

public void RefreshTooltip(string tooltip) {
    Holder.Tooltip = tooltip;
}

public void RefreshStatus(string value) {
    statusElement.Title = value;
}

/// <summary>
/// Checks flags in priority order. UpdateAvailable gives Error even when the project is also
/// Loaded; otherwise Loaded gives Selected; otherwise a gallery highlight gives Highlighted;
/// anything else is Passive.
/// </summary>
private static int StatusStyleState(GalleryElementModel.VisualStateEnum state1,
                                    ProjectElementModel.ProjectElementStateEnum state2) {
    if (state2.Has(ProjectElementModel.ProjectElementStateEnum.UpdateAvailable))
        return (int)StyleState.Error;

    if (state2.Has(ProjectElementModel.ProjectElementStateEnum.Loaded))
        return (int)StyleState.Selected;

    if (state1.Has(GalleryElementModel.VisualStateEnum.Highlighted))
        return (int)StyleState.Highlighted;

    return (int)StyleState.Passive;
} 

#endregion

} // ProjectElementView

}
