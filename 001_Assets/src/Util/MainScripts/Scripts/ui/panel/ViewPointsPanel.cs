/*
 * Keeps a scrollable, filterable list of the loaded project's saved camera viewpoints and keeps it
 * in step with the scene. Every model is keyed by GUID in viewPoints and its title is tracked in
 * viewPointTitles so names stay unique. ReorderElements sorts the models and copies those that
 * pass the search filter into filteredElements, which Refresh lays out and repaints only near the
 * visible scroll range. Creating, updating, renaming, making home and batch deleting all go
 * through the loaded project first and then adjust the local collections. Clicking a viewpoint
 * restores its camera, section planes, sheet, visibility and fly mode, and Update then polls the
 * scene on timers and marks the focused model SceneHasBeenChanged once anything drifts, which
 * unblocks the update button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using ui.screens;
using UnityEngine;

using amazon;
using amazon.lib;
using vib;
using Vector3 = UnityEngine.Vector3;

namespace ui.panel
{
    public sealed partial class ViewPointsPanel : PanelChild
    {
        #region private enums

        /// <summary>
        /// Panel mode. CommonView shows the filter toolbar and the normal actions, and DeleteView
        /// shows the delete toolbar and lets items be marked. None is only the starting value, so
        /// the first assignment of CommonView in Start is not swallowed by the equality check in
        /// the VisualState setter.
        /// </summary>
        private enum VisualStateEnum
        {
            None = -1,
            CommonView = 0,
            DeleteView = 1,
        }

        #endregion

        #region private class ViewPointComparer

        /// <summary>
        /// Sorts raw viewpoint data by itemPosition and breaks ties by name. For example, (2, "B")
        /// and (2, "A") sort as A then B, and (1, "Z") comes before both.
        /// </summary>
        private class ViewPointComparer : System.Collections.Generic.IComparer<vim.SViewPoint>
        {
            int System.Collections.Generic.IComparer<vim.SViewPoint>.Compare(vim.SViewPoint x, vim.SViewPoint y)
            {
                if (x.itemPosition == y.itemPosition)
                {
                    return x.name.CompareTo(y.name);
                }
                else
                {
                    return x.itemPosition.CompareTo(y.itemPosition);
                }
            }
        }

        #endregion

        #region private consts

        /// <summary>
        /// Seconds between scroll checks in CheckScrollPosition.
        /// </summary>
        private const float checkScrollInterval = 0.1f;
        /// <summary>
        /// Margin in scroll units that Refresh adds around the visible range, so rows just outside
        /// the viewport are already painted.
        /// </summary>
        private const float gapY = 96f;
        /// <summary>
        /// Seconds between camera drift checks in CheckCameraPosition.
        /// </summary>
        private const float checkCameraModificationInterval = 0.4f;
        /// <summary>
        /// Largest per-axis difference between the live camera position or forward vector and the
        /// stored one that still counts as unchanged.
        /// </summary>
        private const float movementDelta = 0.002f;
        /// <summary>
        /// Each check below has its own interval and its own countdown field, so the checks run on
        /// separate timers.
        /// </summary>
        private const float checkSectionCutInterval = 0.4f;
        private const float checkCategoryVisibilityInterval = 0.4f;
        private const float checkFlyModeInterval = 0.4f;
        private const float checkSheetInterval = 0.4f;

        #endregion

        #region Fields

        [SerializeField]
        private iGUIScrollViewExtented scrollView;
        [SerializeField]
        private ui.common.Element closeButton;
        [SerializeField]
        private ui.common.TransparencyAnimation progressIndicator; 
        [SerializeField] 
        private ViewPointView viewPointViewPrefab;
        [SerializeField]
        private ui.common.Area addViewPoint;
        [SerializeField]
        private ui.common.Area updateViewPoint;
        [SerializeField]
        private ui.common.Area makeHomeViewPoint;
        [SerializeField]
        private ui.common.Area deleteViewPoint;
        [SerializeField]
        private ViewPointsFilter filtersToolbar;
        [SerializeField]
        private ViewPointsDeleteView deleteModeToolbar;

        /// <summary>
        /// Titles of every model in viewPoints. GenerateNewName tests against this set, so every
        /// add, remove and rename must update it together with viewPoints, or duplicate or phantom
        /// names appear.
        /// </summary>
        private HashSet<string> viewPointTitles = new HashSet<string>();
        /// <summary>
        /// All models keyed by GUID. Deletion results, Find and the selection set look models up
        /// here.
        /// </summary>
        private IDictionary<string, ViewPointModel> viewPoints = new Dictionary<string, ViewPointModel>();
        /// <summary>
        /// Models currently shown, keyed by Order. Because SortedList keeps its keys ascending,
        /// Refresh enumerates them in display order, and Order must be unique per model, which
        /// ReorderElements ensures by renumbering from zero.
        /// </summary>
        private IDictionary<int, ViewPointModel> filteredElements = new SortedList<int, ViewPointModel>();
        private ViewPointModel _focusedViewPoint = null;
        private ViewPointModel _homeViewPoint = null;
        /// <summary>
        /// Starts at None so that setting CommonView in Start actually runs ShowCommonView.
        /// </summary>
        private VisualStateEnum _visualState = VisualStateEnum.None;

        /// <summary>
        /// Scroll Y at which CheckScrollPosition last triggered a Refresh.
        /// </summary>
        private float previousScrollPosition = -1;
        /// <summary>
        /// Starts at zero, so the scroll check runs on the first visible frame, while the other
        /// countdowns start at a full interval.
        /// </summary>
        private float scrollCurrentTime = 0.0f;
        private float cameraModificationCurrentTime = checkCameraModificationInterval;
        private float sectionCutModificationCurrentTime = checkSectionCutInterval;
        private float categoryVisibilityModificationCurrentTime = checkCategoryVisibilityInterval;
        private float flyModeModificationCurrentTime = checkFlyModeInterval;
        private float sheetModificationCurrentTime = checkSheetInterval;

        [SerializeField]
        private SimpleFilterViewImpl searchView;
        /// <summary>
        /// Combined filter. Start connects both the text search request and filtersToolbar to it,
        /// and PassFilter decides which models go into filteredElements.
        /// </summary>
        private FilterImpl<ViewPointModel> search = new FilterImpl<ViewPointModel>();

        /// <summary>
        /// GUIDs of the models marked for batch deletion while the panel is in DeleteView.
        /// </summary>
        private HashSet<string> multipleSelectedElements = new HashSet<string>();
        #endregion

        #region Methods

        #region public override

        public override void Hide()
        {
            base.Hide();
        }

        /// <summary>
        /// Calls Release on every model so their row views are given back while the panel is
        /// minimized. The models themselves stay in viewPoints.
        /// </summary>
        public override void Minimize()
        {
            Release();
        }

        /// <summary>
        /// Sorts and filters first, so that Refresh lays out the current filteredElements.
        /// </summary>
        public override void Open()
        {
            ReorderElements();
            Refresh();
        }

        #endregion

        #region public

        /// <summary>
        /// Captures the current scene as a new snapshot viewpoint, registers it locally, focuses
        /// it, saves it through SyncViewPoint, scrolls to it and, when the panel is shown, starts
        /// editing its title. The model is returned even when saving failed and SyncViewPoint has
        /// already removed it from the list.
        /// </summary>
        public ViewPointModel AddViewPoint()
        {
            // The type filter is set before ReorderElements below applies search.PassFilter.
            // filtersToolbar is one of the requests connected to search in Start.
            filtersToolbar.FilterByTypeSilence = ViewPointsFilter.FilterByTypeEnum.Evvirel;
            var data = new vim.SViewPoint();
            // An empty input makes GenerateNewName start from the default title.
            data.name = GenerateNewName(string.Empty);
            // The "N" format gives 32 hex digits without hyphens. This string becomes the key in
            // viewPoints.
            data.guid = System.Guid.NewGuid().ToString("N");
            data.viewType = vim.SViewPoint.ViewType.snapshot;
            data.camera = new vim.CameraTransform() { type = vim.CameraTransform.CameraType.mono };
            // Placing the item at the current count sorts it after the existing items whose
            // positions are lower. For example, with three viewpoints the new one gets position 3.
            data.itemPosition = viewPoints.Count;
            data.changedByUser = true;

            // Fills the new camera record from the live camera.
            UnityHelpers.UpdateCameraTransform(data.camera);
            // Sections are recorded only when clipping and section clipping are both on. The sheet
            // block is nested inside this branch, so without clipping no sheet fields are set
            // either.
            if (SceneBuilder2.Instance.Clipping && SceneBuilder2.Instance.IsSectionClipping)
            {
                if (SceneBuilder2.Instance.IsClippingCube)
                {
                    List<Plane> planes = SceneBuilder2.Instance.clippingBoxPlanes;
                    List<vim.SPlane> vimPlanes = new List<vim.SPlane>();
                    foreach (Plane plane in planes)
                    {
                        // Each plane is stored with its normal and distance negated, and
                        // OnViewPointAction and IsTheSame negate them back. For example, a scene
                        // plane with normal (0,1,0) and distance 2 is stored as (0,-1,0) and -2.
                        vim.SPlane vimPlane = new vim.SPlane() { normal = (-plane.normal).ToVimVector3(), dist = -plane.distance };
                        vimPlanes.Add(vimPlane);
                    }
                    data.sections = new vim.SSections() { planes = vimPlanes };
                }
                else
                {
                    //plane
                    vim.SPlane plane = new vim.SPlane()
                    {
                        normal = (SceneBuilder2.Instance.ClippingPlane.normal * -1).ToVimVector3(),
                        dist = -SceneBuilder2.Instance.ClippingPlane.distance
                    };
                    vim.SPlane vimPlane = plane;
                    data.sections = new vim.SSections() { planes = new List<vim.SPlane>() { vimPlane } };
                }

                // The sheet is captured only when it is active. Otherwise the fields are reset to
                // empty strings and a zero vector, which CheckSheet treats as no sheet.
                if (Singleton<SceneSheet>.Instance.IsActive())
                {
                    vim.SSheet sSheet = Singleton<SceneSheet>.Instance.sheet;
                    vim.SViewPort sSheetPort = Singleton<SceneSheet>.Instance.sheetPort;
                    data.sheetGuid = sSheet.guid;
                    data.sheetViewPortId = sSheetPort.Id;
                    data.sheetPosition = Singleton<SceneSheet>.Instance.GetSheetContainer().position.ToVimVector3();
                }
                else
                {
                    data.sheetGuid = string.Empty;
                    data.sheetViewPortId = string.Empty;
                    data.sheetPosition = new vim.Vector3();
                }
              
            }
            // Visibility, walk mode and camera height are captured every time. walkMode is the
            // inverse of the current fly mode.
            data.visibilityRoot = aux.Singleton<LayersTable>.Instance.VisibilityGroup;
            data.walkMode = !Singleton<FeaturesHlp>.Instance.FlyMode;
            data.cameraHeight = Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;

            // The project object is null here because SyncViewPoint fills PViewPoint afterwards.
            // CreateViewPoint would return null for a duplicate GUID or a non-snapshot type, but
            // the GUID is new and the type is snapshot.
            var model = CreateViewPoint(null, data);
            // Focusing raises FocusedViewPointChanged, which Start has wired to
            // UpdateActionToolBar.
            FocusedViewPoint = model;
            // Reordering gives the new model its final Order, which the scroll offset below
            // depends on.
            ReorderElements();

            SyncViewPoint(model);
            // The target offset is Order times ElementHeight. For example, Order 5 puts the scroll
            // position at five row heights.
            float scrollPositionY = model.Order*ViewPointModel.ElementHeight;
            scrollView.areaHeight = ViewPointModel.ElementHeight*filteredElements.Count;
            scrollView.setVerticalScrollPosition(scrollPositionY);
            if (IsPanelVisible)
            {
                // Repaints at the new offset so that the new row gets a view before title editing
                // starts. View can still be null, for instance when the filter hides the item.
                Refresh(scrollPositionY);
                if (model.View != null)
                {
                    model.View.StartEditTitle();
                }
                else
                {
                    Debug.LogError("model.View == null");
                }
            }
            return model;
        }

        /// <summary>
        /// Saves a newly created model to the loaded project and stores the returned document in
        /// PViewPoint. A null result means the add failed, so the error is shown and the model is
        /// dropped from every local collection. Without a loaded project nothing is saved, and the
        /// model stays local with no PViewPoint.
        /// </summary>
        private void SyncViewPoint(ViewPointModel model)
        {
            if (model == null)
            {
                return;
            }
            try
            {
                var prj = ProjectOpener.Instance.LoadedProject;
                if (prj == null)
                {
                    return;
                }

                // Activate and Deactivate only switch the scroll view's empty-list text between
                // the loading message and the default one.
                ActivateProgressIndicator();

                // The name is passed as a one-element list together with the raw data.
                model.PViewPoint = prj.Prj4_AddUserViewPoint(new List<string>(1) { model.Name }, model.RawData);
                DeactivateProgressIndicator();
                if (model.PViewPoint == null)
                {                    
                    string msg = string.Format(aux.UserText.ErrorWhileAddingViepoint, model.Name);
                    MessageBoxWindow.Instance.ShowError(msg);
                    RemoveElement(model);
                    Refresh();
                }
            }
            catch(System.Exception ex)
            {
                // When an exception is thrown, the model is kept in the list and only the
                // empty-list text is restored.
                DeactivateProgressIndicator();
                Debug.LogException(ex);
            }
        }        

        /// <summary>
        /// Returns the input, or the default title when the input is empty, made unique by adding a
        /// three-digit counter. For example, if "View" and "View 001" are taken, the result is
        /// "View 002". The counter starts again at 1 on every call.
        /// </summary>
        private string GenerateNewName(string input)
        {
            string newName = string.IsNullOrEmpty(input) ? aux.UserText.DefaultViewpointTitle : input;
            string title = newName;
            int counter = 0;
            while (!IsTitleValid(title))
            {
                title = string.Format("{0} {1:000}", newName, ++counter);
            }
            return title;
        }

        /// <summary>
        /// Checks only the local title set, using the HashSet's default ordinal, case-sensitive
        /// string comparison.
        /// </summary>
        private bool IsTitleValid(string title)
        {
            return !viewPointTitles.Contains(title);
        }

        /// <summary>
        /// Writes the current scene into the focused viewpoint and saves it when the project object
        /// reports a change. Unlike AddViewPoint, it clears the planes when clipping is off and
        /// captures the sheet whether or not clipping is on.
        /// </summary>
        private void UpdateViewPoint()
        {
            if (FocusedViewPoint == null)
            {
                return;
            }
            // The camera record is updated in place inside RawData.
            UnityHelpers.UpdateCameraTransform(FocusedViewPoint.RawData.camera);
            if (SceneBuilder2.Instance != null && SceneBuilder2.Instance.Clipping && SceneBuilder2.Instance.IsSectionClipping)
            {
                if (SceneBuilder2.Instance.IsClippingCube)
                {
                    List<Plane> planes = SceneBuilder2.Instance.clippingBoxPlanes;
                    List<vim.SPlane> vimPlanes = new List<vim.SPlane>();
                    foreach (Plane plane in planes)
                    {
                        vim.SPlane vimPlane = new vim.SPlane() { normal = (-plane.normal).ToVimVector3(), dist = -plane.distance };
                        vimPlanes.Add(vimPlane);
                    }
                    FocusedViewPoint.planes = vimPlanes;
                }
                else
                {
                    //plane
                    vim.SPlane plane = new vim.SPlane()
                    {
                        normal = (SceneBuilder2.Instance.ClippingPlane.normal*-1).ToVimVector3(),
                        dist = -SceneBuilder2.Instance.ClippingPlane.distance
                    };
                    vim.SPlane vimPlane = plane;
                    FocusedViewPoint.planes = new List<vim.SPlane>() { vimPlane };
                }
            }
            else
            {
                // With no active section clipping the plane list is emptied, so OnViewPointAction
                // later disables clipping for this viewpoint.
                FocusedViewPoint.planes = new List<vim.SPlane>();
            }

            if (Singleton<SceneSheet>.Instance.IsActive())
            {
                FocusedViewPoint.SheetId = Singleton<SceneSheet>.Instance.sheet.guid;
                FocusedViewPoint.SheetViewPortId = Singleton<SceneSheet>.Instance.sheetPort.Id;
                FocusedViewPoint.SheetPosision = Singleton<SceneSheet>.Instance.GetSheetContainer().position;
            }
            else 
            {
                FocusedViewPoint.SheetId = string.Empty;
                FocusedViewPoint.SheetViewPortId = string.Empty;
                FocusedViewPoint.SheetPosision = Vector3.zero;
            }

            FocusedViewPoint.VisibilityGroup = aux.Singleton<LayersTable>.Instance.VisibilityGroup;
            FocusedViewPoint.FlyMode = aux.Singleton<FeaturesHlp>.Instance.FlyMode;
            FocusedViewPoint.CameraHeight = Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;
            try
            {
                // RawData is assigned to the project document before IsChanged, so the change
                // check compares against the new values.
                FocusedViewPoint.PViewPoint.sViewPoint = FocusedViewPoint.RawData;
                if (FocusedViewPoint.PViewPoint.IsChanged())
                {
                    ActivateProgressIndicator();
                    var result = FocusedViewPoint.PViewPoint.SaveChanges();
                    DeactivateProgressIndicator();
                    // When saving fails, the local model keeps the new values and only the error
                    // is shown.
                    if (!result)
                    {
                        string msg = string.Format(aux.UserText.ErrorWhileChangingViepoint, FocusedViewPoint.Name);
                        MessageBoxWindow.Instance.ShowError(msg);
                    }
                }
            }
            catch (System.Exception ex)
            {
                DeactivateProgressIndicator();
                Debug.LogException(ex);
            }

        }

        /// <summary>
        /// Saves a rename. ChangeName has already set model.Name to a unique title. Only when the
        /// save succeeds is oldTitle swapped for the new name in viewPointTitles and the list
        /// resorted, because the name breaks ties in the sort order. If nothing changed, or saving
        /// fails, the title set is left as it was.
        /// </summary>
        private void UpdateTitle(ViewPointModel model, string oldTitle)
        {
            if (model == null)
            {
                return;
            }

            try
            {
                model.PViewPoint.sViewPoint = model.RawData;
                if (model.PViewPoint.IsChanged())
                {
                    // The statistic is recorded only when there is actually something to save.
                    Statistics.AddStat(vim.StatActionType.evvirel_state_viewpoint_updated);
                    ActivateProgressIndicator();
                    var result = model.PViewPoint.SaveChanges();
                    DeactivateProgressIndicator();
                    if (!result)
                    {
                        string msg = string.Format(aux.UserText.ErrorWhileChangingViepoint, model.Name);
                        MessageBoxWindow.Instance.ShowError(msg);
                        return;
                    }
                    viewPointTitles.Remove(oldTitle);
                    viewPointTitles.Add(model.Name);
                    ReorderElements();
                    if (IsPanelVisible)
                    {
                        // Scrolls to the renamed item's new row, since the sort may have moved it.
                        var yPos = model.Order * ViewPointModel.ElementHeight;
                        scrollView.setVerticalScrollPosition(yPos);
                        Refresh(yPos);
                    }
                }
            }
            catch (System.Exception ex)
            {
                DeactivateProgressIndicator();
                Debug.LogException(ex);
            }

        }

        /// <summary>
        /// Goes through the HomeViewPoint setter, which saves to the project and does nothing when
        /// the focused viewpoint is already home.
        /// </summary>
        private void SetHomeViewPoint()
        {
            HomeViewPoint = FocusedViewPoint;
        }

        /// <summary>
        /// Asks for confirmation with the number of marked items. The bool overload receives the
        /// answer, and an empty selection asks nothing.
        /// </summary>
        private void DeleteViewPoints()
        {
            if (multipleSelectedElements.Count == 0)
            {
                return;
            }
            string msg = string.Format(UserText.reallyDeleteGroup, multipleSelectedElements.Count);
            MessageBoxWindow.Instance.ShowConfirmation(msg, DeleteViewPoints);

        }

        /// <summary>
        /// Deletes the marked documents through RemoveBatch. The completed callback runs when the
        /// project reports back and removes from the list only the documents that were actually
        /// deleted.
        /// </summary>
        private void DeleteViewPoints(bool ok)
        {
            if (!ok)
            {
                return;
            }
            try
            {
                Action<ResultInfo, List<vib.Project.IDocument>> completed
                    = (ResultInfo info, List<vib.Project.IDocument> deletedItems) =>
                    {
                        DeactivateProgressIndicator();
                        Result res = info.res;
                        // A null list is treated as a total failure. Nothing is removed locally,
                        // and the panel stays in DeleteView with its marks.
                        if (deletedItems == null)
                        {
                            int viewpointsCount = multipleSelectedElements.Count;
                            Debug.LogError("Result of deleting " + viewpointsCount + " element is " + info);

                            string msg = string.Format(UserText.ErrorWhileDeletingViepoints, viewpointsCount);
                            MessageBoxWindow.Instance.ShowError(msg);
                            return;
                        }

                        
                        // RemoveElement also drops each GUID from multipleSelectedElements, so the
                        // count checked below covers only items that were not deleted.
                        foreach (vib.Project.IDocument document in deletedItems)
                        {
                            string uuid = document.UUID;
                            ViewPointModel removedViewpoint;
                            if (!viewPoints.TryGetValue(uuid, out removedViewpoint))
                            {
                                Debug.LogError("Can't find deleted viewpoint, guid: " + uuid);
                                continue;
                            }
                            RemoveElement(removedViewpoint);
                        }
                        // Repaints before the result check, so removed rows disappear even when an
                        // error follows.
                        Refresh();

                        // Ok, NoSuchObject and PermissionDenied do not count as errors. Any other
                        // result leaves DeleteView active while marks remain, so the rest can be
                        // retried. Otherwise the panel returns to CommonView, which clears all
                        // marks.
                        if (res != Result.Ok && res != Result.NoSuchObject && res != Result.PermissionDenied)
                        {
                            Debug.LogError("Result of deleting " + (FocusedViewPoint != null ? FocusedViewPoint.Name : string.Empty) + " is " + res);
                            int viewpointsCount = multipleSelectedElements.Count;
                            if (viewpointsCount != 0)
                            {
                                string msg = string.Format(UserText.ErrorWhileDeletingViepoints, viewpointsCount);
                                MessageBoxWindow.Instance.ShowError(msg);
                                return;
                            }
                            
                        }
                        VisualState = VisualStateEnum.CommonView;
                    };
                // The indicator is switched on before the project lookup, so the no-project path
                // has to switch it off again.
                ActivateProgressIndicator();
                var prj = ProjectOpener.Instance.LoadedProject;
                if (prj == null)
                {
                    DeactivateProgressIndicator();
                    return;
                }
                // Collects the project documents for the marked GUIDs. GUIDs that are no longer in
                // viewPoints are skipped without notice.
                List<vib.Project.IDocument> elements = new List<vib.Project.IDocument>(multipleSelectedElements.Count);
                ViewPointModel removed = null;
                foreach (string multipleSelectedElement in multipleSelectedElements)
                {
                    if (!viewPoints.TryGetValue(multipleSelectedElement, out removed))
                    {
                        continue;
                    }
                    elements.Add(removed.PViewPoint);
                }
                prj.RemoveBatch(elements, completed);
            }
            catch (System.Exception ex)
            {
                DeactivateProgressIndicator();
                Debug.LogException(ex);
            }
        }

        #endregion

        #region button handlers

        private void OnCloseButton()
        {
            FireClosed();
        }

        #endregion

        #region callbacks

        /// <summary>
        /// Applies a clicked viewpoint to the scene. Clicks with Ctrl or Shift are ignored here.
        /// Otherwise it focuses the model, flies the camera, restores the box, plane or no section
        /// cut and the sheet, then visibility, fly mode and camera height, and finally clears
        /// highlighting.
        /// </summary>
        private void OnViewPointAction(ViewPointModel model, EventModifiers modifiers, bool doesChangePositionImmediately)
        {
            if (model.RawData == null)
            {
                return;
            }
            // Modifier clicks are left to other handlers and do not move the scene.
            if (modifiers.Has(EventModifiers.Control) || modifiers.Has(EventModifiers.Shift))
            {
                return;
            }

            FocusedViewPoint = model;

            // When the document has a transform, stored coordinates are mapped through it.
            // Otherwise the identity matrix leaves them as stored.
            Matrix4x4 worldToObject = Matrix4x4.identity;
            if (model.PViewPoint.transform != null)
            {
                worldToObject = model.PViewPoint.transform.toUnity2();
            }
            FlyCamera(model.RawData.camera, worldToObject, doesChangePositionImmediately);

            // Six planes are treated as a section box, one plane as a section plane, and any other
            // count disables clipping.
            if (model.planes.Count == 6)
            {
                var planes = model.planes;
                var clippingBoxPlaneIndexes = new List<int>(6);
                //try to find pairs
                for (int i = 0; i < 6; ++i)
                {
                    // Pairs the box faces. Each index not yet paired takes the first other plane
                    // whose normal is parallel or antiparallel to it, and the pair is recorded as
                    // i then j, so the list holds pairs at (0,1), (2,3) and (4,5). For example,
                    // faces ordered +x,+y,+z,-x,-y,-z give [0,3,1,4,2,5].
                    if (clippingBoxPlaneIndexes.Contains(i))
                    {
                        //already found a pair
                        continue;
                    }
                    var firstPlane = planes[i];
                    for (int j = 0; j < 6; ++j)
                    {
                        if (j == i)
                        {
                            continue;
                        }
                        var vectorDotProduct = UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(firstPlane.normal.ToV3(), planes[j].normal.ToV3()));
                        // The absolute dot product of unit normals is 1 for parallel and
                        // antiparallel planes. 0.8 accepts deviations of up to about 37 degrees.
                        if (vectorDotProduct > 0.8f) //cos=1 <=> parallel vectors
                        {
                            //found a pair
                            clippingBoxPlaneIndexes.Add(i);
                            clippingBoxPlaneIndexes.Add(j);
                            break;
                        }
                    }
                }

                var transformedNormals = new List<Vector3>();
                var transformedDistances = new List<float>();
                foreach (var plane in planes)
                {
                    float transformedDistance;
                    // Each stored plane is converted into scene space, returning the normal and
                    // putting the distance in transformedDistance.
                    transformedNormals.Add(worldToObject.transformSectionPlane(plane, out transformedDistance));
                    transformedDistances.Add(transformedDistance);
                }

                // For each pair, SetSectionCube receives the negated normal of the first plane and
                // the negated distances of both planes, which undoes the sign flip applied when
                // storing. Fewer than six paired indexes means the faces do not form three axis
                // pairs.
                if (clippingBoxPlaneIndexes.Count == 6)
                {
                    Singleton<SectionCube>.Instance.SetSectionCube(-transformedNormals[clippingBoxPlaneIndexes[0]],
                        -transformedDistances[clippingBoxPlaneIndexes[0]],
                        -transformedDistances[clippingBoxPlaneIndexes[1]],

                       -transformedNormals[clippingBoxPlaneIndexes[2]],
                       -transformedDistances[clippingBoxPlaneIndexes[2]],
                       -transformedDistances[clippingBoxPlaneIndexes[3]],

                       -transformedNormals[clippingBoxPlaneIndexes[4]],
                       -transformedDistances[clippingBoxPlaneIndexes[4]],
                       -transformedDistances[clippingBoxPlaneIndexes[5]]);
                }
                else
                {
                    Debug.LogError("invalid cut form");
                }
                // A box cut always drops any sheet.
                Singleton<SectionCut>.Instance.ClearSheet();
            }
            else if (model.planes.Count == 1)
            {
                vim.SPlane plane = model.planes[0];
                float distance;
                Vector3 normal = worldToObject.transformSectionPlane(plane, out distance);
                // The normal and distance are negated back to the scene's convention, the reverse
                // of the storage step in AddViewPoint.
                Plane unityPlane = new Plane(-normal, -distance);
                Singleton<SectionCut>.Instance.SetSectionPlane(unityPlane, Vector3.zero); //non-backface
                bool doesSheetFound = false;
                // A sheet is restored only when the document is found, its body type is SVG and
                // the stored viewport exists on it. In every other case the sheet is cleared.
                vib.Project.Sheet sheetDoc = SheetsHelper.GetSheetDocByUnknownId(model.SheetId);

                if (sheetDoc != null && sheetDoc.BodyType == vib.Project.Sheet.BodyTypeEnum.SVG)
                {
                    MySheetTiles sheet = new MySheetTiles(sheetDoc);
                    vim.SViewPort sheetViewPort = SheetsHelper.GetViewPort(sheet.sheet, model.SheetViewPortId);
                    if (sheetViewPort != null)
                    {
                        Singleton<SceneSheet>.Instance.SetSheet(sheet, sheetViewPort, model.SheetPosision);
                        doesSheetFound = true;
                    }
                }
                if (!doesSheetFound)
                {
                    Singleton<SectionCut>.Instance.ClearSheet();
                }
            }
            else
            {
                // No planes, or a count other than 1 or 6, turns clipping off.
                if (SceneBuilder2.Instance != null)
                {
                    SceneBuilder2.Instance.DisableClipping(false);
                }
                Singleton<SectionCut>.Instance.ClearSheet();
            }

            Singleton<LayersTable>.Instance.SetSceneVisibility(model.VisibilityGroup);

            // In walk mode the stored camera height is applied. In fly mode the height the user
            // last set is restored instead, as tracked by CameraHeightSetByUser.
            Singleton<FeaturesHlp>.Instance.FlyMode = model.FlyMode;
            Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightSilence = !Singleton<FeaturesHlp>.Instance.FlyMode
                ? model.CameraHeight
                : CameraHeightSetByUser;

            Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();
        }

        /// <summary>
        /// Turns the stored camera into a scene pose. The forward and up vectors go through
        /// MultiplyVector, which ignores translation, and the position goes through MultiplyPoint.
        /// LookRotation then builds the orientation along forward with the given up, and the
        /// immediately flag is passed on to AdvancedCamera unchanged.
        /// </summary>
        private void FlyCamera(vim.CameraTransform data, Matrix4x4 transform, bool immediately)
        {

            Vector3 sightVector = data.forward.toUnity2();
            Vector3 upVector = data.up.toUnity2();
            Vector3 newPosition = data.position.toUnity2();

            sightVector = transform.MultiplyVector(sightVector);
            upVector = transform.MultiplyVector(upVector);
            newPosition = transform.MultiplyPoint(newPosition);
            Quaternion rotation = Quaternion.LookRotation(sightVector, upVector);
            Singleton<global::AdvancedCamera>.Instance.FlyCamera(newPosition, rotation, immediately);
        }

        #endregion

        #region dump

        /// <summary>
        /// Writes a visibility tree to the log, or "empty" for a null root. The nodes start at an
        /// indent of two spaces.
        /// </summary>
        private void DumpVisibility(vim.VisGroup root)
        {
            string dump = "visibility:\n";
            string indent = "  ";
            if (root == null)
            {
                dump += indent + "empty";
            }
            else
            {
                dump += DumpVisibility(root, 2);
            }
            Debug.Log(dump);
        }

        /// <summary>
        /// Returns one line per node with its name, type, flags and child count, followed by the
        /// lines of its children. A null item gives an empty string.
        /// </summary>
        private string DumpVisibility(vim.VisGroup item, int indent)
        {
            if (item == null)
            {
                return string.Empty;
            }
            string result = string.Format("{0}{1} ({2}): {3}, number of chilren - {4}\n", new string(' ', indent),
                item.name, item.type, item.flags, item.childs != null ? item.childs.Count : 0);
            if (item.childs == null)
            {
                return result;
            }
            foreach (var child in item.childs)
            {
                result += DumpVisibility(child, indent += 1);
            }
            return result;
        }

        #endregion

        #endregion

        #region Flags

        /// <summary>
        /// Raised by the FocusedViewPoint setter, including when the same viewpoint is set again.
        /// Start wires it to UpdateActionToolBar.
        /// </summary>
        public event Action<ViewPointModel> FocusedViewPointChanged;
        /// <summary>
        /// Raised by HomeViewPointLocal whenever the home viewpoint actually changes.
        /// </summary>
        public event Action<ViewPointModel> HomeViewPointChanged;

        /// <summary>
        /// Height the user last set, kept up to date from the settings event wired in Start. It is
        /// restored when a fly-mode viewpoint is applied.
        /// </summary>
        private float CameraHeightSetByUser { get; set; }
        /// <summary>
        /// Update does nothing while this is false.
        /// </summary>
        private bool AreViewPointsPresent { get { return viewPoints.Count > 0; } }

        #endregion

        #region Properties
        /// <summary>
        /// Setting the viewpoint that is already focused only clears its SceneHasBeenChanged mark
        /// and raises the event again, so clicking the focused item after moving resets the marker.
        /// Otherwise the old model loses IsFocused and the change mark, the new one gains IsFocused
        /// with the mark cleared, and the event is raised even when the new value is null.
        /// </summary>
        public ViewPointModel FocusedViewPoint
        {
            get { return this._focusedViewPoint; }
            set
            {
                if (_focusedViewPoint == value)
                {
                    if (_focusedViewPoint != null)
                    {
                        _focusedViewPoint.VisualState &= ~ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
                        if (FocusedViewPointChanged != null)
                        {
                            FocusedViewPointChanged(_focusedViewPoint);
                        }
                    }
                    return;
                }
                if (_focusedViewPoint != null)
                {
                    _focusedViewPoint.VisualState &= ~ViewPointModel.VisualStateEnum.IsFocused;
                    _focusedViewPoint.VisualState &= ~ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
                }
                _focusedViewPoint = value;
                if (_focusedViewPoint != null)
                {
                    _focusedViewPoint.VisualState |= ViewPointModel.VisualStateEnum.IsFocused;
                    _focusedViewPoint.VisualState &= ~ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
                }

                if (FocusedViewPointChanged != null)
                {
                    FocusedViewPointChanged(_focusedViewPoint);
                }
            }
        }

        /// <summary>
        /// Sets the IsHome flags and raises HomeViewPointChanged without saving anything.
        /// CreateViewPoint uses it for the home viewpoint loaded with the project, and the
        /// HomeViewPoint setter uses it after a successful save.
        /// </summary>
        public ViewPointModel HomeViewPointLocal
        {
            set
            {
                if (_homeViewPoint == value)
                {
                    return;
                }
                if (_homeViewPoint != null)
                {
                    _homeViewPoint.IsHome = false;
                }
                _homeViewPoint = value;
                if (_homeViewPoint != null)
                {
                    _homeViewPoint.IsHome = true;
                }
                if (HomeViewPointChanged != null)
                {
                    HomeViewPointChanged(_homeViewPoint);
                }
            }
        }
        /// <summary>
        /// The private setter writes the new home to the project and reads it back. If the stored
        /// UUID does not match, it shows an error and leaves the local home unchanged. On success
        /// it updates the screenshot preview and then the local flags.
        /// </summary>
        public ViewPointModel HomeViewPoint
        {
            get { return this._homeViewPoint; }
            private set
            {
                var homePoint = this._homeViewPoint;
                if (homePoint == value)
                {
                    return;
                }

                var prj = ProjectOpener.Instance.LoadedProject;
                if (prj == null)
                {
                    return;
                }

                
                prj.Prj4_HomeViewPoint = value.PViewPoint;
                if ((prj.Prj4_HomeViewPoint == null) || 
                    (prj.Prj4_HomeViewPoint.UUID != value.PViewPoint.UUID))
                {
                    Debug.LogError("Can't change home view point");
                    string title = value != null ? value.Name : string.Empty;
                    string msg = string.Format(UserText.ErrorWhileSettingHomeViepoint, title);
                    MessageBoxWindow.Instance.ShowError(msg);
                    return;
                }
                else
                {
                    ScreenshotMaker.Instance.UpdatePreview();
                    this.HomeViewPointLocal = value;
                }
            }
        }
        #endregion

        #region MonoBehavior

        protected override void Awake()
        {
            base.Awake();
            // Pre-creates 20 instances of the row prefab, which the models use for their views.
            viewPointViewPrefab.CreatePool(20);
            closeButton.clickCallback += OnCloseButton;
        }

        /// <summary>
        /// Wires the panel together: project unload, the search requests, toolbar buttons, delete
        /// mode callbacks, camera height tracking and project access changes. VisualState is set to
        /// CommonView only after the handlers are attached, so its ShowCommonView call sees the
        /// wired toolbar.
        /// </summary>
        private void Start()
        {
            Singleton<ProjectOpener>.Instance.ProjectUnloaded += OnProjectUnloaded;

            // The text search request gets the search view and 0. The type filter toolbar is the
            // second request on the same filter, and any change reaches OnSearchChanged.
            var viewPointFilterRequest = new ViewPointModelSearchRequest(searchView, 0);
            search.ConnectRequest(viewPointFilterRequest);
            search.ConnectRequest(filtersToolbar);
            search.OnFilterChanged += OnSearchChanged;

            SetDefaultEmptyMessage();

            //init toolbars
            makeHomeViewPoint.Passive = true;
            updateViewPoint.Passive = true;

            FocusedViewPointChanged += UpdateActionToolBar;
            HomeViewPointChanged += UpdateActionToolBar;
            addViewPoint.clickCallback += () => { AddViewPoint(); Statistics.AddStat(vim.StatActionType.opened_create_viewpoint, "initiator", "viewpoints_panel"); };
            updateViewPoint.clickCallback += () => { UpdateViewPoint(); Statistics.AddStat(vim.StatActionType.evvirel_state_viewpoint_updated); };
            makeHomeViewPoint.clickCallback += () => { SetHomeViewPoint(); Statistics.AddStat(vim.StatActionType.evvirel_state_viewpoint_made_home); };

            deleteViewPoint.clickCallback += () => { VisualState = VisualStateEnum.DeleteView; };
            deleteModeToolbar.OnCancel += () => { VisualState = VisualStateEnum.CommonView; };
            deleteModeToolbar.OnPickAll += AddAllItemsToMultipleSelectionGroup;
            deleteModeToolbar.OnDelete += () => { DeleteViewPoints(); };

            filtersToolbar.OnFilterByTypeChanged += (ViewPointsFilter.FilterByTypeEnum filterByType) =>
            {
                UpdateActionToolBar();
            };

            Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChangedByUser +=
                (float cameraHeight) => { CameraHeightSetByUser = cameraHeight; };
            // Seeds the tracked height, since the settings event fires only on later changes.
            CameraHeightSetByUser = Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;

            VisualState = VisualStateEnum.CommonView;
            // When project access changes, each model gets IsEditable only if the new access is at
            // least Edit and the project is editable. Otherwise the flag is cleared, and each row
            // is repainted before the toolbar is updated.
            ProjectOpener.Instance.OnProjectAccessChanged += (amazon.lib.ProjectAccess from, amazon.lib.ProjectAccess to) =>
            {
                bool isEditable = aux.Singleton<ProjectOpener>.Instance.IsProjectEditable;
                foreach (var viewpoint in viewPoints)
                {
                    var model = viewpoint.Value;
                    if (to >= amazon.lib.ProjectAccess.Edit && isEditable)
                    {
                        model.VisualState |= ViewPointModel.VisualStateEnum.IsEditable;
                    }
                    else
                    {
                        model.VisualState &= ~ViewPointModel.VisualStateEnum.IsEditable;
                    }
                    model.Repaint();
                }
                UpdateActionToolBar();
            };
            // The progress indicator starts transparent and disabled.
            progressIndicator.Transparent = true;
            progressIndicator.Holder.setEnabled(false);
        }

        private void OnDestroy()
        {
            // A missing SceneLoader instance is taken to mean the singletons are already gone, so
            // unsubscribing is skipped.
            if (SceneLoader.Instance == null)
            {
                //it seems that the singleton were destroyed before
                //and we don't need to do anything
                return;
            }
            if (ProjectOpener.Instance != null)
            {
                ProjectOpener.Instance.ProjectUnloaded -= OnProjectUnloaded;
            }
        }

        /// <summary>
        /// Closes the panel first and then drops all models and state, since the project they
        /// belong to is gone.
        /// </summary>
        private void OnProjectUnloaded()
        {
            FireClosed();
            Clear();
        }

        private void SetLoadingEmptyMessage()
        {
            if (scrollView != null)
            {
                scrollView.NoElementsMessage = UserText.LoadingViewPoints;
            }
        }

        /// <summary>
        /// With no search text, the empty list shows a "no viewpoints" message with the project
        /// title. With search text, it says that nothing matched.
        /// </summary>
        private void SetDefaultEmptyMessage()
        {
            if (String.IsNullOrEmpty(searchView.TextField.Value))
            {
                var prj = ProjectOpener.Instance.LoadedProject;
                scrollView.NoElementsMessage = string.Format(UserText.YouDontHaveAnyViewPoints,
                    prj != null ? prj.Title : string.Empty);
            }
            else
            {
                scrollView.NoElementsMessage = UserText.NoMatchesFound;
            }
        }

        /// <summary>
        /// Only switches the empty-list text to the loading message. Nothing else changes.
        /// </summary>
        public void ActivateProgressIndicator()
        {
            SetLoadingEmptyMessage();
        }

        /// <summary>
        /// Restores the default empty-list text chosen by SetDefaultEmptyMessage.
        /// </summary>
        public void DeactivateProgressIndicator()
        {
            SetDefaultEmptyMessage();
        }


        #endregion

        #region Collection operations

        /// <summary>
        /// Returns the model for a GUID, or null when it is not in viewPoints.
        /// </summary>
        public ViewPointModel Find(string id)
        {
            ViewPointModel model = null;
            viewPoints.TryGetValue(id, out model);
            return model;
        }

        /// <summary>
        /// Releases all views and empties every collection. Focus and home are reset through their
        /// fields, so no events fire and no flags are changed, and the scroll position and content
        /// height go back to zero.
        /// </summary>
        private void Clear()
        {
            Release();
            viewPointTitles.Clear();
            viewPoints.Clear();
            filteredElements.Clear();
            multipleSelectedElements.Clear();
            _focusedViewPoint = null;
            _homeViewPoint = null;
            scrollView.scrollPosition.y = 0;
            scrollView.areaHeight = 0;
        }

        private void Release()
        {
            foreach (var item in viewPoints)
            {
                item.Value.Release();
            }
        }

        /// <summary>
        /// Builds a model and registers it in viewPoints and viewPointTitles. It returns null for
        /// null data, an empty or duplicate GUID, or a type other than snapshot. Order is only
        /// provisional, and the model is not put into filteredElements, so callers must run
        /// ReorderElements before it appears.
        /// </summary>
        public ViewPointModel CreateViewPoint(vib.Project.ViewPoint pViewPoint, vim.SViewPoint data)
        {
            if (data == null || string.IsNullOrEmpty(data.guid) || viewPoints.ContainsKey(data.guid))
            {
                return null;
            }
            if (data.viewType != vim.SViewPoint.ViewType.snapshot)
            {
                return null;
            }

            var model = new ViewPointModel(pViewPoint, data, scrollView, viewPointViewPrefab);
            model.Order = viewPoints.Count;
            var project = ProjectOpener.Instance.LoadedProject;
            if (project != null)
            {
                // The project's stored home UUID marks the matching model as home without saving
                // again.
                if (String.Equals(model.GUID, project.Prj4_HomeViewPointUUID))
                {
                    HomeViewPointLocal = model;
                }
                if (ProjectOpener.Instance.IsProjectEditable)
                {
                    model.VisualState |= ViewPointModel.VisualStateEnum.IsEditable;
                }
            }

            model.action += OnViewPointAction;
            model.OnSelected += AddToMultipleSelectionGroup;
            // Renames are made unique first and then saved through UpdateTitle along with the old
            // name.
            model.ChangeName += (string oldName, string newName) =>
            {
                model.Name = GenerateNewName(newName);
                UpdateTitle(model, oldName);
            };
            // Only the focused model controls whether the update button is blocked. The button
            // unblocks once the scene differs from that model.
            model.OnVisualStateChanged += (ViewPointModel.VisualStateEnum state) =>
            {
                if (this.FocusedViewPoint != model)
                {
                    return;
                }
                updateViewPoint.Blocked = !state.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged);
            };
            // Add throws for a duplicate key, which the check at the top rules out.
            viewPoints.Add(model.GUID, model);
            viewPointTitles.Add(model.Name);
            return model;
        }

        /// <summary>
        /// Applies changed data from outside to an existing model. A new name swaps the title in
        /// viewPointTitles, IsEditable follows the project's editability, and a focused model has
        /// its SceneHasBeenChanged flag flipped. The model is repainted only when the name changed
        /// or it is focused, and the list is not resorted.
        /// </summary>
        public void UpdateData(vim.SViewPoint data)
        {
            const bool refreshRequired = true;
            
            Debug.Log("Updated view point: " + data.name);

            ViewPointModel model;
            string dataguid = data != null ? data.guid : string.Empty;
            if (!viewPoints.TryGetValue(dataguid, out model))
            {
                Debug.LogError("can't find: " + dataguid);
                return;
            }
            bool doesInvalidate = model.Name != data.name;
            if (doesInvalidate)
            {
                // model.Name is read before and after RawData is replaced, so the old title is
                // removed and the current one is added.
                viewPointTitles.Remove(model.Name);
            }

            model.RawData = data;

            bool changed = false;
            if (doesInvalidate)
            {
                viewPointTitles.Add(model.Name);
                changed |= refreshRequired;
            }

            //update view point data
            if (ProjectOpener.Instance.IsProjectEditable)
            {
                model.VisualState |= ViewPointModel.VisualStateEnum.IsEditable;
            }
            else
            {
                model.VisualState &= ~ViewPointModel.VisualStateEnum.IsEditable;
            }
            if (model.VisualState.Has(ViewPointModel.VisualStateEnum.IsFocused))
            {
                // The XOR flips the flag: it is set if it was clear and cleared if it was set.
                model.VisualState ^= ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
                changed |= refreshRequired;
            }

            if (changed)
            {  
                model.Repaint();
            }            

        }

        /// <summary>
        /// Takes a model out of the panel. Its view is released, it leaves filteredElements, it
        /// loses focus if it had it, and its title and selection mark are dropped. Returns whether
        /// the GUID was present in viewPoints. The home viewpoint field is not changed.
        /// </summary>
        public bool RemoveElement(ViewPointModel model)
        {
            if (model == null)
            {
                return false;
            }

            HideElement(model);
            if (FocusedViewPoint == model)
            {
                FocusedViewPoint = null;
            }
            viewPointTitles.Remove(model.Name);
            multipleSelectedElements.Remove(model.GUID);
            return viewPoints.Remove(model.GUID);
        }

        /// <summary>
        /// Sorts all models with ViewPointComparer and renumbers Order from 0 over every model, not
        /// only the visible ones, then files each model as shown or hidden according to the filter.
        /// The filteredElements keys can therefore have gaps, but Refresh places rows by
        /// enumeration, so there are no blank rows. For example, with orders 0,1,2 and 1 filtered
        /// out, rows appear at 0 and one ElementHeight.
        /// </summary>
        public void ReorderElements()
        {
            filteredElements.Clear();
            var myComparer = new ViewPointComparer();
            // OrderBy is a stable sort, so items that compare equal keep their order from
            // viewPoints.Values.
            var sortedArray = viewPoints.Values.ToArray().OrderBy(model => model.RawData, myComparer);

            int order = 0;
            foreach (var model in sortedArray)
            {
                model.Order = order;
                ++order;

                if (search.PassFilter(model))
                {
                    ShowElement(model);
                }
                else
                {
                    HideElement(model);
                }
            }                      
        }

        private void ShowElement(ViewPointModel model)
        {
            // An Order already present is not added again, so the first model filed under a key
            // keeps it.
            if (!filteredElements.ContainsKey(model.Order))
            {
                filteredElements.Add(model.Order, model);
            }
        }

        private void HideElement(ViewPointModel model)
        {
            // The view is released before removal, and removal uses the model's current Order as
            // the key.
            model.Release();
            filteredElements.Remove(model.Order);
        }

        /// <summary>
        /// Changing the mode switches the toolbars and the per-model selection flags. Setting the
        /// same value does nothing.
        /// </summary>
        private VisualStateEnum VisualState
        {
            get { return _visualState; }
            set
            {
                if (_visualState == value)
                {
                    return;
                }
                this._visualState = value;
                if (_visualState == VisualStateEnum.DeleteView)
                {
                    ShowDeleteView();
                }
                else if (_visualState == VisualStateEnum.CommonView)
                {
                    ShowCommonView();
                }
            }
        }


        /// <summary>
        /// Shows the filter toolbar, clears every selection-mode and delete mark, empties the
        /// selection set and updates the actions.
        /// </summary>
        private void ShowCommonView()
        {
            filtersToolbar.IsVisible = true;
            deleteModeToolbar.IsVisible = false;
            foreach (var model in viewPoints.Values)
            {
                model.VisualState &= ~ViewPointModel.VisualStateEnum.IsInSelectionMode;
                model.VisualState &= ~ViewPointModel.VisualStateEnum.HasBeenMarkedToDelete;
            }
            multipleSelectedElements.Clear();
            UpdateActionToolBar();
        }

        /// <summary>
        /// Shows the delete toolbar and puts every model into selection mode. Any old marks were
        /// already cleared when the panel last entered CommonView.
        /// </summary>
        private void ShowDeleteView()
        {
            filtersToolbar.IsVisible = false;
            deleteModeToolbar.IsVisible = true;
            foreach (var model in viewPoints)
            {
                model.Value.VisualState |= ViewPointModel.VisualStateEnum.IsInSelectionMode;
            }
            UpdateActionToolBar();
        }

        /// <summary>
        /// True only when the right panel is not minimized and this panel is its current child.
        /// Refresh and AddViewPoint check this before painting.
        /// </summary>
        public bool IsPanelVisible {
            get
            {
                return  !RightPanel.Instance.Minimized && 
                        RightPanel.Instance.Child == (PanelChild)this;
            }
        }

        private void UpdateActionToolBar(ViewPointModel p)
        {
            UpdateActionToolBar();
        }

        /// <summary>
        /// Passive buttons are unavailable, while Blocked on the update button means there is
        /// nothing to save. For example, a focused, editable, non-original viewpoint in CommonView
        /// with an unchanged scene leaves update active but blocked, and it unblocks as soon as a
        /// Check method marks SceneHasBeenChanged.
        /// </summary>
        private void UpdateActionToolBar()
        {
            bool projectNotEditable = !ProjectOpener.Instance.IsProjectEditable;
            bool needToBlockActions = VisualState != VisualStateEnum.CommonView;
            // A focused viewpoint that is not editable also blocks make-home and update.
            needToBlockActions |= FocusedViewPoint != null && !FocusedViewPoint.VisualState.Has(ViewPointModel.VisualStateEnum.IsEditable);

            needToBlockActions |= projectNotEditable;

            // Add and delete depend only on the mode and the project's editability, not on focus.
            addViewPoint.Passive = VisualState != VisualStateEnum.CommonView || projectNotEditable;
            makeHomeViewPoint.Passive = FocusedViewPoint == null || FocusedViewPoint.IsHome || needToBlockActions;
            updateViewPoint.Passive = FocusedViewPoint == null || FocusedViewPoint.IsOriginal || needToBlockActions;
            updateViewPoint.Blocked = FocusedViewPoint == null || !FocusedViewPoint.VisualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged);
            deleteViewPoint.Passive = VisualState != VisualStateEnum.CommonView || projectNotEditable;
        }

        #endregion

        #region Update
        private void Update()
        {
            // Nothing is polled while the panel is hidden or the list is empty.
            if (!iGUIHelper.IsVisible(Holder) || !AreViewPointsPresent)
            {
                return;
            }

            // Each scene check returns early once the focused model is marked changed, so after
            // the first detected difference the rest only count down their timers.
            CheckCameraPosition();
            CheckSectionCut();
            CheckCategoryVisibility();
            CheckFlyMode();
            CheckSheet();
            CheckScrollPosition();

        }

        /// <summary>
        /// Every checkScrollInterval seconds it repaints if the scroll position has moved by at
        /// least 2 units since the last repaint. Smaller movements do not update
        /// previousScrollPosition, so slow drift adds up until it passes the threshold.
        /// </summary>
        private void CheckScrollPosition()
        {
            scrollCurrentTime -= Time.deltaTime;
            if (scrollCurrentTime > 0.0f)
            {
                return;
            }
            scrollCurrentTime = checkScrollInterval;
            if (Math.Abs(previousScrollPosition - scrollView.scrollPosition.y) < 2)
            {
                //minor changes, can skip this frame
                return;
            }
            previousScrollPosition = scrollView.scrollPosition.y;
            Refresh();
        }

        /// <summary>
        /// Repaints only the rows near the viewport and releases the others. The window runs from
        /// scroll minus gapY to that start plus the view height plus 3·gapY. When the window
        /// reaches past the content, it is shifted up. For example, with content 1000, view 400 and
        /// scroll 700, the window is 604..1292, the overflow is 100, and the final window is
        /// 504..1192.
        /// </summary>
        public void Refresh(float scrollPosition)
        {
            if (!IsPanelVisible)
            {
                return;
            }
            SetDefaultEmptyMessage();
            //little optimization to scroll panel: only elements near the visible area are repainted
            float containerHeight = ViewPointModel.ElementHeight*filteredElements.Count;
            float visibleYStart = scrollPosition - gapY;
            float visibleYEnd = visibleYStart + scrollView.rect.height + 3*gapY;
            float overflow = visibleYEnd - 2*gapY - containerHeight;
            if (overflow > 0)
            {
                visibleYStart -= overflow;
                visibleYEnd -= overflow;
            }

            float position = 0;
            // Rows are stacked by enumeration order, each ElementHeight tall, regardless of the
            // gaps in the Order keys.
            foreach (var item in filteredElements)
            {
                var currentY = position;
                position += ViewPointModel.ElementHeight;
                var model = item.Value;

                // A row is released if it ends above the window or starts below it. Partially
                // visible rows are painted at their cumulative Y.
                if (position < visibleYStart || currentY > visibleYEnd)
                {
                    model.Release();
                    continue;
                }

                model.Repaint(currentY);
            }

            // The content height becomes the total of all visible rows.
            scrollView.areaHeight = position;
            scrollView.refreshRect();
        }

        public void Refresh()
        {
            Refresh(scrollView.scrollPosition.y);
        }

        /// <summary>
        /// Marks the focused viewpoint changed when the live camera's position or forward vector
        /// differs from the stored one by more than movementDelta on any axis. The check is skipped
        /// while the camera coroutine is running, so a camera still flying to the viewpoint does
        /// not count as moved.
        /// </summary>
        private void CheckCameraPosition()
        {
            if (FocusedViewPoint == null)
            {
                return;
            }
            if (Singleton<AdvancedCamera>.Instance.IsCoroutineRunning())
            {
                return;
            }
            cameraModificationCurrentTime -= Time.deltaTime;
            if (cameraModificationCurrentTime > 0.0f)
            {
                return;
            }
            cameraModificationCurrentTime = checkCameraModificationInterval;
            if (FocusedViewPoint.VisualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged))
            {
                return;
            }
            if (UnityHelpers.Camera3d == null)
            {
                return;
            }
            var unityCameraTransform = UnityHelpers.Camera3d.transform;
            var vimCameraTransform = FocusedViewPoint.RawData.camera;

            // Stored vectors are compared as stored, without the document transform that FlyCamera
            // applies.
            var offset = unityCameraTransform.position - vimCameraTransform.position.toUnity2();
            var forwardOffset = unityCameraTransform.forward - vimCameraTransform.forward.toUnity2();
            var movedAway =
                Math.Abs(offset.x) > movementDelta ||
                Math.Abs(offset.y) > movementDelta ||
                Math.Abs(offset.z) > movementDelta;
            var rotated =
                Math.Abs(forwardOffset.x) > movementDelta ||
                Math.Abs(forwardOffset.y) > movementDelta ||
                Math.Abs(forwardOffset.z) > movementDelta;
            if (movedAway || rotated)
            {
                FocusedViewPoint.VisualState |= ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
            }
        }

        /// <summary>
        /// Marks the focused viewpoint changed when the scene's section state differs from its
        /// stored planes. Clipping without planes, or planes without clipping, differs at once. A
        /// box needs six stored planes, each with a parallel scene face equal within tolerance, and
        /// a single plane needs one stored plane equal to the scene plane.
        /// </summary>
        private void CheckSectionCut()
        {
            if (SceneBuilder2.Instance == null)
            {
                return;
            }
            if (FocusedViewPoint == null)
            {
                return;
            }
            sectionCutModificationCurrentTime -= Time.deltaTime;
            if (sectionCutModificationCurrentTime > 0.0f)
            {
                return;
            }
            sectionCutModificationCurrentTime = checkSectionCutInterval;
            if (FocusedViewPoint.VisualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged))
            {
                return;
            }
            bool changed = false;
            int planesCount = FocusedViewPoint.planes.Count;
            var isClipping = SceneBuilder2.Instance.Clipping && SceneBuilder2.Instance.IsSectionClipping;
            var isClippingCube = SceneBuilder2.Instance.IsClippingCube;
            // With clipping on, an empty plane list counts as changed, and with clipping off, any
            // stored plane counts as changed.
            changed |= isClipping && planesCount == 0;
            changed |= !isClipping && planesCount > 0;

            if (!changed && isClipping)
            {
                if (isClippingCube)
                {

                    //left & right & back & front & down & up
                    if (planesCount != 6)
                    {
                        changed = true;
                    }
                    else
                    {
                        var sceneClippingPlanes = SceneBuilder2.Instance.clippingBoxPlanes;
                        for (var i = 0; i < 6; ++i)
                        {
                            if (changed)
                            {
                                break;
                            }
                            bool findCollinearPlane = false;
                            var localPlane = FocusedViewPoint.planes[i];
                            //local planes are equal with moderated planes in scene, but they can be located in the another orders
                            //Example: localPlanes: [0..5], clippingPlanes: [3,2,5,1,4,0];
                            for (var j = 0; j < 6; ++j)
                            {
                                // Stored planes are negated, so a matching scene face has a dot
                                // product near +1 with the negated stored normal. 0.97 allows
                                // about 14 degrees. A parallel face that differs in value marks
                                // the change, and a stored plane with no parallel face marks it
                                // too.
                                var clippingPlane = sceneClippingPlanes[j];
                                //compare planes from model and scene directly
                                if (Vector3.Dot(-localPlane.normal.toUnity2(), clippingPlane.normal) > 0.97f) //cos=1 <=> parallel vectors
                                {
                                    findCollinearPlane = true;
                                    //if equal - skip it
                                    if (!IsTheSame(localPlane, clippingPlane))
                                    {
                                        changed = true;
                                        break;
                                    }
                                }
                            }
                            if (!findCollinearPlane)
                            {
                                changed = true;
                            }
                        }
                    }
                }
                else
                {
                    if (planesCount != 1)
                    {
                        changed = true;
                    }
                    else
                    {
                        //compare planes from model and scene directly
                        changed |= !IsTheSame(FocusedViewPoint.planes[0], SceneBuilder2.Instance.ClippingPlane);
                    }
                }
            }

            if (changed)
            {
                FocusedViewPoint.VisualState |= ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
            }
        }

        /// <summary>
        /// Negates the stored normal and distance back to the scene convention and compares each
        /// part within Approximately. For example, stored (0,-1,0) and -2 matches the scene plane
        /// (0,1,0) with distance 2.
        /// </summary>
        private bool IsTheSame(vim.SPlane vimPlane, Plane plane)
        {
            var vimNormal = -vimPlane.normal.toUnity2();
            var vimDistance = -vimPlane.dist;
            var result = true;
            result &= Approximately(plane.normal.x, vimNormal.x);
            result &= Approximately(plane.normal.y, vimNormal.y);
            result &= Approximately(plane.normal.z, vimNormal.z);
            result &= Approximately(plane.distance, vimDistance);
            return result;
        }

        private bool Approximately(float a, float b)
        {
            // Absolute tolerance of 0.0001, applied to each normal component and to the distance.
            return Math.Abs(a - b) < 0.0001f;
        }

        /// <summary>
        /// Marks the focused viewpoint changed when the current visibility group differs from its
        /// stored one according to Helper.Compare.
        /// </summary>
        private void CheckCategoryVisibility()
        {
            if (FocusedViewPoint == null)
            {
                return;
            }
            categoryVisibilityModificationCurrentTime -= Time.deltaTime;
            if (categoryVisibilityModificationCurrentTime > 0.0f)
            {
                return;
            }
            categoryVisibilityModificationCurrentTime = checkCategoryVisibilityInterval;
            if (FocusedViewPoint.VisualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged))
            {
                return;
            }
            var localVisibilityGroup = aux.Singleton<LayersTable>.Instance.VisibilityGroup;
            var vimVisibilityGroup = FocusedViewPoint.VisibilityGroup;
            var equal = aux.Helper.Compare(localVisibilityGroup, vimVisibilityGroup);
            bool changed = !equal;
            if (changed)
            {
                FocusedViewPoint.VisualState |= ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
            }
        }

        /// <summary>
        /// Marks the focused viewpoint changed when the fly mode differs, or when in walk mode the
        /// current camera height is not approximately the stored one. In fly mode the height is not
        /// compared.
        /// </summary>
        private void CheckFlyMode()
        {
            if (FocusedViewPoint == null)
            {
                return;
            }
            flyModeModificationCurrentTime -= Time.deltaTime;
            if (flyModeModificationCurrentTime > 0.0f)
            {
                return;
            }
            flyModeModificationCurrentTime = checkFlyModeInterval;
            if (FocusedViewPoint.VisualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged))
            {
                return;
            }
            //original viewpoint doesn't change camera height in fly mode
            //so we have to take camera height from settings manually. Of course we have to except camera height
            //set by user
            bool isFlyModeChanged = Singleton<FeaturesHlp>.Instance.FlyMode != FocusedViewPoint.FlyMode ||
            ((!Singleton<FeaturesHlp>.Instance.FlyMode &&
              !Mathf.Approximately(FocusedViewPoint.CameraHeight, Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight)));
            if (isFlyModeChanged)
            {
                FocusedViewPoint.VisualState |= ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
            }
        }

        /// <summary>
        /// Marks the focused viewpoint changed when the active sheet or viewport differs from the
        /// stored IDs, with null and empty both treated as "none". When the IDs match and a sheet
        /// is stored, it also checks whether the stored sheet position lies more than 0.03 from the
        /// current cut plane.
        /// </summary>
        private void CheckSheet()
        {
            if (FocusedViewPoint == null)
            {
                return;
            }

            sheetModificationCurrentTime -= Time.deltaTime;
            if (sheetModificationCurrentTime > 0.0f)
            {
                return;
            }
            sheetModificationCurrentTime = checkSheetInterval;
            if (FocusedViewPoint.VisualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged))
            {
                return;
            }

            var isSheetAvailable = Singleton<SceneSheet>.Instance.IsActive();
            var localSheet = isSheetAvailable ? Singleton<SceneSheet>.Instance.sheet : null;
            var localSheetId = localSheet != null ? localSheet.guid : string.Empty;
            var localViewPort = isSheetAvailable ? Singleton<SceneSheet>.Instance.sheetPort : null;
            var localViewPortId = localViewPort != null ? localViewPort.Id : string.Empty;
            var model = FocusedViewPoint;

            var sheetId = String.IsNullOrEmpty(model.SheetId) ? string.Empty : model.SheetId;
            var viewPortId = String.IsNullOrEmpty(model.SheetViewPortId) ? string.Empty : model.SheetViewPortId;

            bool changed = localSheetId != sheetId;
            changed |= localViewPortId != viewPortId;

            // The plane is fetched on every check, but it is only used when a sheet ID is stored
            // and the IDs match.
            var planeCutPlane = Singleton<SceneSheet>.Instance.GetPlane();
            var sheetPosition = FocusedViewPoint.SheetPosision;
            if (!changed && !String.IsNullOrEmpty(FocusedViewPoint.SheetId))
            {
                float distance = Mathf.Abs(planeCutPlane.GetDistanceToPoint(sheetPosition));
                changed |= distance > 0.03f; //distance between cut plane and sheet position
            }
            if (changed)
            {
                FocusedViewPoint.VisualState |= ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
            }
        }

        #endregion


        /// <summary>
        /// Applies a new filter to the existing Order keys without renumbering, then repaints at
        /// the current scroll position.
        /// </summary>
        private void OnSearchChanged()
        {
            foreach (var item in viewPoints)
            {
                var passed = search.PassFilter(item.Value);
                if (!passed)
                {
                    HideElement(item.Value);
                }
                else
                {
                    ShowElement(item.Value);
                }
            }
            Refresh();
        }

        /// <summary>
        /// Toggles a model's delete mark while in selection mode and keeps the selection set in
        /// step with it. The home viewpoint can never be marked, and clicks outside selection mode
        /// do nothing.
        /// </summary>
        private void AddToMultipleSelectionGroup(ViewPointModel model)
        {
            if (model == null)
            {
                return;
            }

            if (model.IsHome)
            {
                return;
            }

            if (!model.VisualState.Has(ViewPointModel.VisualStateEnum.IsInSelectionMode))
            {
                return;
            }
            // The flag is toggled first, and its new value decides whether the GUID is added to or
            // removed from the set.
            model.VisualState ^= ViewPointModel.VisualStateEnum.HasBeenMarkedToDelete;
            try
            {
                if (model.VisualState.Has(ViewPointModel.VisualStateEnum.HasBeenMarkedToDelete))
                {
                    multipleSelectedElements.Add(model.GUID);
                }
                else
                {
                    multipleSelectedElements.Remove(model.GUID);
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);                
            }
        }

        /// <summary>
        /// Marks every non-home model that is in selection mode and adds its GUID. Models that are
        /// already marked stay marked, since adding to the set is idempotent and the flag is set
        /// with OR.
        /// </summary>
        private void AddAllItemsToMultipleSelectionGroup()
        {
            foreach (ViewPointModel viewpoint in viewPoints.Values)
            {
                if (viewpoint == null)
                {
                    continue;
                }
                if (viewpoint.IsHome)
                {
                    continue;
                }
                if (!viewpoint.VisualState.Has(ViewPointModel.VisualStateEnum.IsInSelectionMode))
                {
                    continue;
                }
                try
                {
                    multipleSelectedElements.Add(viewpoint.GUID);
                }
                catch (System.Exception ex)
                {
                    Debug.LogException(ex);
                    viewpoint.VisualState &= ~ViewPointModel.VisualStateEnum.HasBeenMarkedToDelete;
                    continue;
                }

                viewpoint.VisualState |= ViewPointModel.VisualStateEnum.HasBeenMarkedToDelete;
            }
        }
    }
}
