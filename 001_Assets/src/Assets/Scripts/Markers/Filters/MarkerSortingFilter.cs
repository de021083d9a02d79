/*
 * Builds a collapsible, single-choice list of toggle buttons, one per IGotName item, and animates
 * opening and closing it. Refresh matches buttons to a new item list by name. FilterClicked keeps
 * at most one button on, and HandleStateChanged rebuilds selectedFilters, updates the header count
 * and raises onSelectedChanged. Open and Hide run a coroutine that tweens the container's height
 * and y position. The scroll area is sized to what is left under the header and search bars.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic ;
using System.Linq ;

using iGUI;
using aux ;

using Daltalia.Localization ;

using vim ;

[RequireComponent(typeof(iGUIElement))]
public class MarkerSortingFilter : MonoBehaviour, IFilterSet {
  /// <summary>
  /// Height of one header row: Open moves the panel up by order times this value, and Hide
  /// collapses the panel back to exactly this height.
  /// </summary>
  const float headerHeight = 48f;
  const float searchHeight = 48f;
  public enum eSortings {
    eDate,
    eStatus,
    eDeadline,
    eAssignee
  }

  [System.NonSerialized]
  public iGUIElement _container;
  public iGUIElement container {
    get {
      return _container;
    }
  }

  public bool Blocked { get; set; }


  [SerializeField]
  private MarkerFilterHeader header ;




  [SerializeField]
  private iGUILabel headerName;
  [SerializeField]
  private iGUIElement crop ;
  [SerializeField]
  private iGUIScrollView scrollView ;

  [SerializeField]
  private ToggleStrokeButton toggleFilterPrefab ;

  List<ToggleStrokeButton> toggleFilters = new List<ToggleStrokeButton>() ;
  /// <summary>
  /// Maps each live button to the item it shows; the values hold untranslated names, which
  /// LocalizeBtns translates again whenever the language changes.
  /// </summary>
  Dictionary<ToggleStrokeButton, IGotName> control2data = new Dictionary<ToggleStrokeButton, IGotName>();

  [SerializeField]
  private iGUIElement scrollContainer;

  [SerializeField]
  private iGUIElement topHeaderBorder ;

  /// <summary>
  /// Set while FilterClicked switches the other buttons off, so their stateChanged callbacks do not
  /// recompute the selection for each intermediate state.
  /// </summary>
  bool consumeToggleEvents ;
  public List<IGotName> SelectedItems() {
    return selectedFilters;
  }

  List<IGotName> selectedFilters = new List<IGotName>();

  public event System.Action onEdit ;

  public event System.Action onDone ;

  public event System.Action onSelectedChanged ;

  public event System.Action onUserClick ;

  void Awake() {
    _container = GetComponent<iGUIElement>();
    header.onEdit += OnEditClicked;
    header.onDone += OnDoneClicked;
    Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
  }

  void HandleOnLanguageWasChanged () {
    SetCaptionKey(localizationKey);
    LocalizeBtns();
  }

  void LocalizeBtns() {
    var loc = Singleton<Daltalia.Localization.LocalizationImpl>.Instance;
    foreach (var kv in control2data) {
      kv.Key.SetText(loc.Localize(kv.Value.nameStr), 232);
    }
  }

  public void Reset() {
  }

  public void ClearSelected() {
  }

  public bool HasChanges() {
    return false;
  }

  void OnEditClicked() {
    if (onEdit != null) {
      onEdit();
    }
  }

  void OnDoneClicked() {
    if (onDone != null) {
      onDone();
    }
  }

  public void SetTextAnchor(iGUIElement elem, bool centerOnElement) {
  }

  public void ToggleTopBorder(bool enable) {
    topHeaderBorder.setEnabled(enable);
  }

  public static int CompareIGotName(IGotName x, IGotName y) {
    return x.nameStr.CompareTo(y.nameStr);
  }

  void Clear() {
    toggleFilters.ForEach(a => {a.transform.parent = null; Destroy(a.gameObject);});
    toggleFilters.Clear();

    control2data.Clear();
  }

  string localizationKey ;

  public void SetCaptionKey(string key) {
    localizationKey = key;
    var loc = Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Localize(localizationKey);
    this.headerName.label.text = loc;
  }
  public void Refresh(List<IGotName> toggleNames) {
    // Buttons whose text matches no new item name are destroyed and removed from both collections.
    // The parent is cleared first so the button leaves the hierarchy at once, since Destroy only
    // takes effect later in the frame.
    var remove = toggleFilters.Where(t => ! toggleNames.Exists(newt => newt.nameStr == t.Text()) ).ToList();

    remove.ForEach(a => {a.transform.parent = null; Destroy(a.gameObject); toggleFilters.Remove(a); control2data.Remove(a);});

    for (int i = 0; i < toggleNames.Count; ++i) {
      var item = toggleNames[i] ;
      // Existing buttons are kept; if their index changed they are renamed by the new order, e.g.
      // an item moved from slot 3 to slot 1 is renamed with order 1.
      var oldInd = toggleFilters.FindIndex(t => t.Text() == item.nameStr);

      if (oldInd < 0) {
        var dat = item;
        // New buttons go under the scroll view, are named by their index and are wired to
        // FilterClicked and HandleStateChanged.
        var go = GameObject.Instantiate(toggleFilterPrefab.gameObject) as GameObject;
        go.transform.parent = scrollView.transform;
        iGUIHelper.NameByOrder(go, i);
        var btn = go.GetComponent<ToggleStrokeButton>();
        btn.onClick += () => FilterClicked(btn);
        btn.stateChanged += state => HandleStateChanged();
        btn.SetText(dat.nameStr, 232);
        btn.container.setWidth(256f);
        toggleFilters.Add(btn);
        control2data.Add(btn, dat);
      } else if (oldInd != i) {
        var btn = toggleFilters[oldInd];
        iGUIHelper.RenameByOrder(btn.container.gameObject, i);
      }
    }

    // The first button is switched on after every refresh, so a non-empty list never starts with
    // nothing toggled on.
    if (toggleFilters.Any()) {
      toggleFilters[0].Toggle(true);      
    }

    LocalizeBtns();
    RefreshScroll();
  }

  void HandleStateChanged() {
    if (consumeToggleEvents) {
      return;
    }
    // The selection is rebuilt from every button's current state rather than patched, so it always
    // matches the set of buttons that are on.
    selectedFilters = control2data.Where(k2v => k2v.Key.IsOn()).ToList()
      .ConvertAll(k2vl => k2vl.Value) ;

    header.SetSelectedCount(selectedFilters.Count);

    if (onSelectedChanged != null) {
      onSelectedChanged();
    }
  }

  void FilterClicked(ToggleStrokeButton filter) {
    // Clicking a button that is already on does nothing. Otherwise the other buttons are switched
    // off with events suppressed, and then this one is toggled. Only that final toggle happens
    // with events no longer suppressed.
    if ( ! filter.IsOn()) {
      consumeToggleEvents = true;
      control2data.Keys.ToList().ForEach(e => {
        if (e.IsOn()) {
          e.Toggle(false);
        }
      });
      consumeToggleEvents = false;

      filter.Toggle();

      if (onUserClick != null) {
        onUserClick();
      }
    }
  }

  void RefreshScroll() {
    // Only enabled buttons count, at 48 units each; e.g. five enabled buttons give a 240-unit
    // scroll area.
    var activeToggles = toggleFilters.Where(f => f.container.enabled).ToList().Count ;
    scrollView.areaHeight = activeToggles * 48f;
    scrollView.refreshRect();
  }

  Coroutine anim ;
  public bool contentHidden = true ;

	/// <summary>
	/// If the panel is already open, onFinish runs at once and nothing animates. Otherwise any
	/// running tween is stopped and the panel grows to height while moving to y = -order * 48; e.g.
	/// order 2 targets y = -96.
	/// </summary>
	public void Open(float height, int order, System.Action onFinish) {
    if ( ! contentHidden) {
      if (onFinish != null) {
        onFinish();
      }
      return;
    }
    StopAnimation();

    header.ToggleView(true);

    contentHidden = false;
    crop.setEnabled(true);

    var offset = order * headerHeight;
    anim = StartCoroutine(AnimateCropHeight(height, - offset, onFinish));
  }

  /// <summary>
  /// Collapses to header height at y 0; crop is disabled only after the tween finishes, so the
  /// content stays visible while it shrinks.
  /// </summary>
  public void Hide() {
    if (contentHidden) {
      return;
    }
    StopAnimation();

    header.ToggleView(false);

    contentHidden = true;
    anim = StartCoroutine(AnimateCropHeight(headerHeight, 0f, delegate{
      crop.setEnabled(false);
    }));
  }

  void StopAnimation() {
    if (anim != null) {
      StopCoroutine(anim);
      anim = null ;
    }
  }
 
  /// <summary>
  /// Interpolates from the current position and size to the targets over 0.3 seconds, one step per
  /// frame end. The final SetHeight pins the exact targets, because the last lerp step may stop
  /// short. anim is cleared before onFinish so StopAnimation no longer refers to this finished
  /// coroutine.
  /// </summary>
  IEnumerator AnimateCropHeight(float heightTo, float yTo, System.Action onFinish = null) {
    float time = 0.3f ;
    float timeLeft = time ;  
    var yFrom = container.positionAndSize.y ;
    var heightFrom = container.positionAndSize.height;
    while (timeLeft >= 0f) {
      SetHeight(Mathf.Lerp(heightFrom, heightTo, 1 - timeLeft / time), Mathf.Lerp(yFrom, yTo, 1 - timeLeft / time));
      yield return new WaitForEndOfFrame();
      timeLeft -= Time.deltaTime ;
    }
    SetHeight(heightTo, yTo) ;
    anim = null ;
    if (onFinish != null) {
      onFinish();
    }
  }

  void SetHeight(float h, float y) {
    // The scroll container gets what remains after the 48-unit header and 48-unit search bar; e.g.
    // h = 400 leaves 304.
    var newHeight = h - headerHeight - searchHeight;
    scrollContainer.positionAndSize.height = newHeight;
    container.positionAndSize.y = y ;
    container.positionAndSize.height = h;
    container.container.refreshRect();
  }

}
