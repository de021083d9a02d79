/*
 * Wraps one serialized view point record for the view points panel and drives a pooled
 * ViewPointView row for it. Setters write through to the raw record and return early when the
 * value is unchanged, and the setters that affect the row call Repaint. Repaint with a y position
 * spawns the row on demand, the parameterless Repaint only updates a row that already exists, and
 * Release hands the row back to the pool. Clicks, title edits and delete-selection taps on the row
 * come back out as the action, ChangeName and OnSelected events.
 */
using System;
using global::system;
using iGUI;
using UnityEngine;
using static vib.Project;
using vim;
using aux;
using Vector3 = UnityEngine.Vector3;

namespace ui.panel
{
    public sealed partial class ViewPointModel
    {
        /// <summary>
        /// These are bit flags and combine. For example, IsFocused | SceneHasBeenChanged is 3,
        /// which the row draws as the pushed state.
        /// </summary>
        [Flags]
        public enum VisualStateEnum{
            None = 0, 
            IsFocused = 1, 
            SceneHasBeenChanged = 2,
            IsInSelectionMode = 4,
            HasBeenMarkedToDelete = 8,
            IsEditable = 16
        };

        private SViewPoint _rawData;

        private VisualStateEnum _visualState;

        private bool _isHome = false;

        /// <summary>
        /// Caches the layer-normalized visibility tree. It is cleared whenever RawData is replaced,
        /// so the next VisibilityGroup read rebuilds it.
        /// </summary>
        private VisGroup _normalizedVisibilityGroup;

        public event Action<VisualStateEnum> OnVisualStateChanged;

        public event Action<ViewPointModel, EventModifiers, bool> action;
        public event Action<string, string> ChangeName;
        public event Action<ViewPointModel> OnSelected;

        public ViewPoint PViewPoint { get; set; }

        public SViewPoint RawData{
            get {
                return _rawData;
            }
            set {
                if(_rawData == value)
                    return;
                _rawData = value;
                _normalizedVisibilityGroup = null;
            }
        }

        public VisualStateEnum VisualState{
            get { return _visualState; }
            set
            {             
                if(_visualState == value)
                    return;
                
                // The row is repainted before listeners are told, so subscribers find the row
                // already in the new state.
                _visualState = value;
                Repaint();
                if(OnVisualStateChanged != null)
                    OnVisualStateChanged(_visualState);
            }
        }

        public string Name
        { 
            get { return RawData.name; }
            set
            { 
                if(RawData.name == value)
                    return;
                RawData.name = value;
                Repaint();
            }
        }

        public bool IsOriginal
        {
            get
            {
                return !RawData.changedByUser;
            }
        }

        /// <summary>
        /// Reading or writing planes first makes sure sections and its list exist. Assigning null
        /// stores a fresh empty list, so the getter never returns null.
        /// </summary>
        public System.Collections.Generic.List<SPlane> planes{
            get {
                FillNulls();
                return RawData.sections.planes;
            }

            set {
                if(value == null)
                { 
                    FillNulls();
                    RawData.sections.planes = new System.Collections.Generic.List<SPlane>(); 
                    return;
                }
                FillNulls();
                RawData.sections.planes = value;
            }
        }

        private void FillNulls(){
            if(RawData.sections == null)
            {
                RawData.sections = new SSections ();
                RawData.sections.planes = new System.Collections.Generic.List<SPlane>();
            }
            if(RawData.sections.planes == null)
                RawData.sections.planes = new System.Collections.Generic.List<SPlane>();
        }

        public bool IsHome{
            get { return _isHome; }
            set
            { 
                if(_isHome == value)
                    return;
                _isHome = value;
                Repaint();
            }
        }

        public string GUID{
            get
            {
                return RawData.guid;
            }
        }

        public VisGroup VisibilityGroup
        {
            get 
            {
                // The tree is normalized through LayersTable on the first read and kept until
                // RawData or VisibilityGroup changes.
                if(_normalizedVisibilityGroup == null)
                    _normalizedVisibilityGroup = Singleton<LayersTable>.Instance.Normalize(RawData.visibilityRoot);
                
                return _normalizedVisibilityGroup; 
            }
            set
            {
                if(RawData.visibilityRoot == value)
                    return;
                
                RawData.visibilityRoot = value;
                _normalizedVisibilityGroup = Singleton<LayersTable>.Instance.Normalize(RawData.visibilityRoot);
            }
        }

        public bool FlyMode{
            // FlyMode is stored inverted, as walkMode.
            get { return !RawData.walkMode; }
            set
            { 
                if(FlyMode == value)
                    return;
                RawData.walkMode = !value;
                Repaint();
            }
        }
          
        public float CameraHeight{
            get { return RawData.cameraHeight; }
            set
            { 
                // The approximate comparison keeps float noise from triggering a repaint.
                if(Mathf.Approximately(CameraHeight, value))
                    return;

                RawData.cameraHeight = value;
                Repaint();
            }
        }

        #region SHEETS
        public string SheetId{
            get { return RawData.sheetGuid; }
            set
            { 
                if(RawData.sheetGuid == value)
                    return;
                RawData.sheetGuid = value;
            }
        }

        public string SheetViewPortId{
            get { return RawData.sheetViewPortId; }
            set
            { 
                if(RawData.sheetViewPortId == value)
                    return;
                RawData.sheetViewPortId = value;
            }
        }

        public Vector3 SheetPosision{
            get { return RawData.sheetPosition.toUnity2(); }
            set
            { 
                // Writes only when some axis differs beyond Mathf.Approximately, converting the
                // value to the record's vector type.
                if(
                    Mathf.Approximately(RawData.sheetPosition.x, value.x) && 
                    Mathf.Approximately(RawData.sheetPosition.y, value.y) && 
                    Mathf.Approximately(RawData.sheetPosition.z, value.z)
                )
                    return;
                RawData.sheetPosition = value.ToVimVector3();
            }
        }
        #endregion

        /// <summary>
        /// Initialized from the record's itemPosition. It is passed to the row as its order and
        /// forms the first part of the spawned row's name.
        /// </summary>
        public int Order { get; set; }

        public void FireAction(EventModifiers modifiers, bool doesChangePositionImmedeately)
        {
            if(action != null)
                action(this, modifiers, doesChangePositionImmedeately);
        }

        public void FireOnSelected(){
            if(OnSelected != null)
                OnSelected(this);
        }

        /// <summary>
        /// Spawns the row if needed and also places it at y and applies Order. Repaint() without
        /// arguments updates only the title, home flag and visual state.
        /// </summary>
        public void Repaint(float y)
        {
            if(View == null)
                View = Spawn();
            View.Refresh(Name, IsHome, VisualState, y, Order);
        }

        public void Repaint()
        {
            // With no row there is nothing to draw. State changes are still kept and are shown
            // when Repaint(y) next spawns a row.
            if(View == null)
                return;

            View.Refresh(Name, IsHome, VisualState);
        }

        public void Release(){
            // Setting View to null detaches and recycles the current row.
            View = null;
        }
            
        private readonly iGUIElement holder;
        private readonly ViewPointView viewPrefab;
        public ViewPointModel(ViewPoint pViewPoint, SViewPoint data, iGUIElement parent, ViewPointView prefab)
        {
            PViewPoint = pViewPoint;
            holder = parent;
            viewPrefab = prefab;
            RawData = data;
            Order = data.itemPosition;
        }

        private ViewPointView _view;
        public ViewPointView View { 
            get 
            {
                return _view; 
            }
            private set
            {
                if(_view == value)
                    return;

                // The outgoing row is unparented and then recycled. Assigning the same view again
                // does nothing.
                if(_view != null)
                {
                    _view.transform.parent = null;
                    _view.Recycle();
                }

                _view = value;
            }
        }

        private ViewPointView Spawn()
        {
            // Reset runs before subscribing because it clears the row's events, dropping any
            // handlers left over from an earlier use of a reused instance.
            var result = viewPrefab.Spawn(holder.transform);
            result.Reset();
            // For Order 3 and Name Lobby, the object is named 3.Lobby. followed by the GUID.
            result.name = string.Format("{0}.{1}.{2}", Order, Name, GUID);
            result.OnClicked += (modifiers) => FireAction(modifiers, false);
            // A title edit is forwarded only when it differs from the current Name, as old name
            // then new name. The model does not rename itself here.
            result.OnChangeTitle += title =>
            { 
                if(ChangeName != null && Name != title)
                    ChangeName(Name, title);
            };
            result.OnSelectToDelete += FireOnSelected;
            result.SetAnchor(holder.container.container);
            return result;
        }
    }
}
