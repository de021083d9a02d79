/*
 * Drives the object-info panel for the picked scene object and keeps the blue highlight, the layer
 * header and the left panel in step with it. Assigning SceneObject loads its properties, minimizes
 * the left panel and builds a DescriptionsWrapper. The Properties setter then activates the panel
 * and pushes the data into the Description table. IsActive leads to SetVisibleSilently and then
 * IsVisible; each visibility change re-highlights the current object and restarts a coroutine that
 * enables or disables descriptionPanel. Subscriptions made in Awake and OnEnable mostly end by
 * deactivating the panel.
 */
using application.logic;
using aux;
using iGUI;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ui.screens;
using vim;
using Color = UnityEngine.Color;
using Obj = SceneBuilder2.Obj;
using ObjectColliderMem = SceneBuilder2.ObjectColliderMem;

public partial class ToolTip : MonoBehaviour
{
    /// <summary>
    /// One row of the panel: either a plain key and value, or a category heading with its own
    /// key/value list. AddToList works only on category entries, because props is created only by
    /// the three-argument constructor.
    /// </summary>
    public class Entry
    {
        public bool isCategory;
        public string key;
        public string value;
        public string CategoryName;
        public List<KeyValuePair<string, string>> props;

        public Entry(string key, string value)
        {
            isCategory = false;
            this.key = key;
            this.value = value;
        }

        public Entry(string category, string key, string value)
        {
            isCategory = true;
            CategoryName = category;
            this.props = new List<KeyValuePair<string, string>>();
            this.props.Add(new KeyValuePair<string, string>(key, value));
        }

        public void AddToList(string key, string value)
        {
            this.props.Add(new KeyValuePair<string, string>(key, value));
        }
    }

	/// <summary>
	/// Both events start with an empty handler, so raising them needs no null check.
	/// </summary>
	public event Action<Obj>		BacklightObjectChanged = a => { };
	public event Action<bool>		ObjectInfoStateChanged = a => { };

    public iGUIElement	descriptionPanel;
	public iGUIElement	tooltipPanel;

    public ToolTipOpacityHeader visibilitySettings;

	private DescriptionsWrapper	properties;
	public	DescriptionsWrapper	Properties {
		get { return properties; }
		// IsActive is set first; when this is called from the SceneObject setter, _sceneObject
		// already holds the new object, so any highlight triggered by the visibility change
		// targets it. The table is refreshed only if a Description component exists in the scene.
		set {
            IsActive = true;
			properties = value;
            Description description = FindObjectOfType(typeof(Description)) as Description;
			if (description != null)
				description.UpdateTable (properties);
		}
	}

	private Obj		_sceneObject;
	public	Obj		SceneObject {
		get { return _sceneObject; }
		set { 
			if ( _sceneObject == value )
				return;
			_sceneObject = value;
			if (_sceneObject == null)
				return;
            IList<vim.EntryStringString> props = _sceneObject.LoadProperties();
			if (props != null)
			{
                if (!LeftPanel.Instance.Minimized)
                    LeftPanel.Instance.Minimized = true;
                // The collider definition's name is passed on so CollectProperties can add a Name
                // row when the properties have none.
                string colliderName = null;
                if (_sceneObject.GetColliderDef() != null)
                {
                    colliderName = _sceneObject.GetColliderDef().name;
                }
				Properties = CollectProperties(props, colliderName);
			}
		}
	}
    /// <summary>
    /// Loads properties like the SceneObject setter but writes the properties field directly, so
    /// IsActive is not touched and no events fire. Null input is ignored, which keeps the current
    /// object.
    /// </summary>
    private void SetSceneObjectSilently(Obj obj)
    {
        if (obj == null) return;
        _sceneObject = obj;
        IList<vim.EntryStringString> props = _sceneObject.LoadProperties();
        if (props != null)
        {
            if (!LeftPanel.Instance.Minimized)
                LeftPanel.Instance.Minimized = true;
            string colliderName = null;
            if (_sceneObject.GetColliderDef() != null)
            {
                colliderName = _sceneObject.GetColliderDef().name;
            }
            properties = CollectProperties(props, colliderName);
            Description description = FindObjectOfType(typeof(Description)) as Description;
            if (description != null)
                description.UpdateTable(properties);
        }
    }

	private Obj _backlightedObject;
	/// <summary>
	/// The layer header is shown or hidden on every call, even for the current target. Only a new
	/// target clears the old highlight, raises BacklightObjectChanged and highlights the new one in
	/// blue.
	/// </summary>
	public void		BacklightObject(Obj target, bool showVisibilitySettings = false) {       
        visibilitySettings.ToggleVisible(showVisibilitySettings);

        if ( showVisibilitySettings )
            visibilitySettings.Refresh(target as ObjectColliderMem);

		if (target == _backlightedObject)
			return;
        if (_backlightedObject != null && ObjectHighlighter.Instance != null)
        {
            ObjectHighlighter.Instance.RemoveHighlighting();
        }
        _backlightedObject = target;
        NotifySelectedObjectChanged(target);
        ObjectHighlighter.Instance.HighLightObject(target as ObjectColliderMem, Color.blue);
	}

    public void NotifySelectedObjectChanged(Obj target)
    {
        _backlightedObject = target;
        if (BacklightObjectChanged != null)
        {
            BacklightObjectChanged.Invoke(target);
        }
    }

    /// <summary>
    /// Index of the highlighted object in SceneBuilder2, or -1 when there is no builder or no
    /// highlight. Setting it selects and highlights the object at that index without raising
    /// ObjectInfoStateChanged.
    /// </summary>
    public int BacklightObjectIndex
    {
        get
        {
            if (SceneBuilder2.Instance != null && _backlightedObject != null)
            {
                return SceneBuilder2.Instance.GetObjectIndex(_backlightedObject as ObjectColliderMem);
            }
            return -1;
        }
        set
        {
            ObjectColliderMem selectedObject = null;
            if (SceneBuilder2.Instance != null)
            {
                selectedObject = SceneBuilder2.Instance.GetObjectColliderMemByIndex(value);
            }
            SetSceneObjectSilently(selectedObject);
            BacklightObject(selectedObject);
        }
    }

	// Hides or show element, without invoking change events.
	public void 	SetVisibleSilently(bool state) {
		// Hiding drops the selection and, on debug-mouse or touch input, also restores the
		// Backlighter.
		if ( !state ) {
		   SceneObject = null;
			if ( InputmodeSelector.Instance.debugMouse || TouchInput.TouchablePlatform)
                Backlighter.Instance.Restore();
		}
		IsVisible = state;
	}

	public bool		IsActive {
		get { return IsVisible; }
		set { 
			// Setting the current value again still acts: true re-derives visibility from whether
			// an object is selected, and false clears the selection and the highlight. Only a real
			// change raises ObjectInfoStateChanged, after the visibility has been applied.
			if (IsActive == value) {
				if (value)
                    IsVisible = SceneObject != null;
                else
                {
                    SceneObject = null;
                    BacklightObject(null);
                }
				return;
			}
			SetVisibleSilently(value);
			ObjectInfoStateChanged(value);
		}
	}

	private bool	_isVisible;
	private bool	IsVisible {
		get { 
			return _isVisible; 
		}
		set { 
			if (_isVisible == value)
				return;
			_isVisible = value;
            // When hiding, SetVisibleSilently has already cleared SceneObject, so this passes null
            // and the old highlight is removed.
            BacklightObject(SceneObject);

			// Stopping the previous routine means a quick hide right after a show cannot enable
			// the panel at the end of the frame.
			if (changeVisibilityRoutine != null) StopCoroutine(changeVisibilityRoutine);
			changeVisibilityRoutine = ChangeVisibilityWithDelay();
			StartCoroutine(changeVisibilityRoutine);
		}
	}

	/// <summary>
	/// Paired with a category name as a row's value to mark that row as a heading rather than a
	/// property.
	/// </summary>
	public const string CATEGORY_MARKER = "_CATEGORY_MARKER_";
	private IEnumerator	changeVisibilityRoutine;
	private IEnumerator	ChangeVisibilityWithDelay() {
		// The disposer resets changeVisibilityRoutine to null when the routine ends, whichever
		// branch it takes.
		using (new ActionDisposer(() => changeVisibilityRoutine = null)) {
			if (IsVisible) {
				yield return new WaitForEndOfFrame();
                descriptionPanel.setEnabled(true);
            } else {
                descriptionPanel.setEnabled(false);
                yield break;
			}
		}
	}

	/// <summary>
	/// Orders the rows as Name, Model, Manufacturer and TypeObject with readable labels, then every
	/// other non-empty key in dictionary order, then the URL and Product Documentation Link rows at
	/// the end. Other keys get a colon appended; for example, "Color" with " red " becomes
	/// ("Color:", "red").
	/// </summary>
	private static DescriptionsWrapper CollectProperties(IDictionary<string, string> descriptor) {
		List<KeyValuePair<string, string>> descriptions = new List<KeyValuePair<string, string>>();
		if (descriptor == null) return null;
		string property = string.Empty;
		if (descriptor.TryGetValue("Name", out property)) {
			descriptions.Add(new KeyValuePair<string, string>("Name:", property.Trim()));
		}

		if (descriptor.TryGetValue("Model", out property)) {
			descriptions.Add(new KeyValuePair<string, string>("Model:", property.Trim()));
		}
		
		if (descriptor.TryGetValue("Manufacturer", out property)) {
			descriptions.Add(new KeyValuePair<string, string>("Manufacturer:", property.Trim()));
		}
        if (descriptor.TryGetValue("TypeObject", out property))
        {
			descriptions.Add(new KeyValuePair<string, string>("Type of the object:", property.Trim()));
		}
		
		foreach (KeyValuePair<string, string> o in descriptor) {
			if (o.Key == "Name" || o.Key == "Model" || o.Key == "Manufacturer"
			    || o.Key == "URL" || o.Key == "TypeObject")
				continue;
			
			property = o.Value.Trim();
			
			if (string.IsNullOrEmpty(property))
				continue;
			
			descriptions.Add(new KeyValuePair<string, string>(o.Key + ":", property));
		}

		if (descriptor.TryGetValue("URL", out property)) {
			descriptions.Add(new KeyValuePair<string, string>("URL:", property.Trim()));
		}

		if (descriptor.TryGetValue("Product Documentation Link", out property)) {
			descriptions.Add(new KeyValuePair<string, string>("Product Documentation Link:", property.Trim()));
		}

		DescriptionsWrapper wrapper = new DescriptionsWrapper(descriptions);

		return wrapper;
	}



    /// <summary>
    /// Entries that have a group are merged into one category Entry per group name, in the order
    /// each group first appears. Ungrouped entries become plain rows in list order, and eco-score
    /// keys and entries with empty trimmed values are dropped. For example, (Width,2,Size),
    /// (Name,Door,no group), (Depth,3,Size) gives a Size category holding Width and Depth, followed
    /// by Name.
    /// </summary>
    private static DescriptionsWrapper CollectProperties(IList<vim.EntryStringString> descriptor, string name)
    {
        List<KeyValuePair<string, string>> descriptions = new List<KeyValuePair<string, string>>(descriptor.Count);
        if (descriptor == null) return null;
        List<Entry> descriptions2 = new List<Entry>();
        bool hs_name = false;
        foreach(vim.EntryStringString p in descriptor)
        {
            if (p.key == "evvirel_data" || p.key == "ecoScorecard")
                continue;
            
            string value = p.value.Trim();

            if (string.IsNullOrEmpty(value))
                continue;
            if (!string.IsNullOrEmpty(p.group))
            {
                string category = p.group;
                string key = p.key;
                Entry categoryEntry = descriptions2.FindLast(e => e.isCategory && e.CategoryName == category);
                if (categoryEntry != null)
                {
                    categoryEntry.AddToList(key, value);
                }
                else
                {
                    descriptions2.Add(new Entry(category, key, value));
                }
            }
            else
            {
                if ("Name".Equals(p.key))
                {
                    hs_name = true;
                }
                descriptions2.Add(new Entry(p.key, value));
            }
        }
        // The collider name is added as a final Name row only when no ungrouped Name key was seen;
        // a Name inside a group does not count.
        if (!hs_name && !string.IsNullOrEmpty(name))
        {
            descriptions2.Add(new Entry("Name", name));
        }

        foreach (Entry e in descriptions2)
        {
            if(e.isCategory)
            {
                descriptions.Add(new KeyValuePair<string, string>(e.CategoryName, CATEGORY_MARKER));
                foreach( KeyValuePair<string,string> e2 in e.props)
                {
                    descriptions.Add(new KeyValuePair<string, string>(e2.Key + ":", e2.Value));
                }
            }
            else
            {
                    descriptions.Add(new KeyValuePair<string, string>(e.key + ":", e.value));

            }
        }
        DescriptionsWrapper wrapper = new DescriptionsWrapper(descriptions2);
        return wrapper;
    }

	private static string GetEcoScore(IList<vim.EntryStringString> descriptor) {
		if (descriptor == null) return string.Empty;
		
		foreach(vim.EntryStringString p in descriptor)
		{
			if (p.key == "evvirel_data" || p.key == "ecoScorecard")
				return p.value.Trim();
		}
		
		return string.Empty;
	}

	
	/// <summary>
	/// Subscribed on enable and removed on disable, so a disabled tooltip ignores unload and
	/// scene-close events; both handlers deactivate the panel.
	/// </summary>
	private void OnEnable() {
		if (ProjectOpener.Instance != null)
			ProjectOpener.Instance.ProjectUnloaded += HandleProjectWasUnloaded;
		if (SceneLoader.Instance != null)
			SceneLoader.Instance.SceneClosed += HandleSceneClosed;
	}

	private void OnDisable() {
		if (ProjectOpener.Instance != null)
			ProjectOpener.Instance.ProjectUnloaded -= HandleProjectWasUnloaded;
		if (SceneLoader.Instance != null)
			SceneLoader.Instance.SceneClosed -= HandleSceneClosed;
	}

	void HandleProjectWasUnloaded ()
	{
		IsActive = false;
	}

	void HandleSceneClosed (string scene)
	{
		IsActive = false;
	}

	private void	Awake() {
            LeftPanel.Instance.OriginalStateChanged += OnStateChaged;

            // Refuses entry to OBJECT_INFO_SCREEN unless it comes from the scene or observer
            // screen, and lets every other transition pass; for example, RULER_SCREEN to
            // OBJECT_INFO_SCREEN returns false.
            FeaturesController.Instance.ChangeValidators += (from, to) => {
                var accessScreens = from == ScreensEnum.SCENE_SCREEN ||
                                    from == ScreensEnum.OBSERVER_SCREEN ||
                                    to != ScreensEnum.OBJECT_INFO_SCREEN;
                if (!accessScreens)
                    return false;
                return true;
            };

            IssueTrackerScreen.Instance.OnVisibilityChanged += (visible) =>
            {
                if (visible)
                {
                    IsActive = false;
                    BacklightObject(null);
                }
            };

            FeaturesController.Instance.CurrentStateChanged += (from, to) =>
            {
                // Message and modal boxes are ignored, so the panel keeps its state under a popup.
                if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                    return;
                if (to == ScreensEnum.SCENE_SCREEN || to == ScreensEnum.RULER_SCREEN || to == ScreensEnum.SECTION_CUT
                    || to == ScreensEnum.MAP_SCREEN || to == ScreensEnum.OBSERVER_SCREEN)
                {
                    // Moving to one of these screens clears the highlight and, if the highlighted
                    // object is the one shown, deactivates the panel.
                    if (_backlightedObject != null && _backlightedObject == _sceneObject)
                        IsActive = false;
                    BacklightObject(null);
                }
                // Whatever the target screen, the panel stays visible only on the scene screen
                // with an object selected.
                IsVisible = to == ScreensEnum.SCENE_SCREEN && SceneObject != null;
            };
	}

	/// <summary>
	/// Expanding the left panel closes the info panel and the highlight, while the SceneObject
	/// setter minimizes the left panel, so the two are kept from being open together.
	/// </summary>
	private void OnStateChaged(bool state) {
        if (!LeftPanel.Instance.Minimized)
		{
			IsActive = false;
            BacklightObject(null);
		}
	}
}
