/*
 * Shows a marker's snapshot or attachment image with optional markup overlays, a loading indicator
 * and a no-image panel. Refresh and ShowOnlySnapshot ask the marker API for a path, GotTexture
 * downloads the image and OnRequestComplete displays it. Stale answers are dropped by comparing
 * lastMarker and previewRequestId. The gesture system is switched on and off through
 * gestureEnableFlags, which records whether the preview is visible and whether an image is loaded.
 */
using UnityEngine;
using System.Collections.Generic ;
using System.Linq ;

using iGUI;
using aux;

using ui.common ;

using Daltalia.Localization ;

[RequireComponent(typeof(iGUIElement))]
public class MarkerSnapshotPreview : MonoBehaviour {
  [System.NonSerialized]
  iGUIElement container ;
  [SerializeField]
  public iGUIImage image ;

  [SerializeField]
  ui.common.Element indicator ;

  [SerializeField]
  private iGUIElement imageContainer;

  [SerializeField]
  private iGUIElement noImagePanel ;

  [SerializeField]
  Element noImageCaption;

  [SerializeField]
  MarkupManager markups ;

  [SerializeField]
  GestureSystem gestureSystem ; 

  [SerializeField]
  ImageGestureHandler imgGestures ;

  public event System.Action<Vector2> doubleClick ;

  /// <summary>
  /// Setting visibility also updates the SelfVisible gesture flag, so the gesture system's active
  /// state follows it.
  /// </summary>
  public bool Visible {
    get {
      return container.enabled;
    }
    set {
      container.enabled = value;
      gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, value);
    }
  }

  /// <summary>
  /// The list is copied, so later changes to the caller's list have no effect here, and then the
  /// handler list is rebuilt.
  /// </summary>
  public void SetGuiBliockers(List<GUIGesturesHandler> guiBlockers) {
    this.guiBlockers = new List<GUIGesturesHandler>(guiBlockers);
    RefreshGestureSystem();
  }

  /// <summary>
  /// The image gesture handler always comes first, followed by each GUI blocker in the given order.
  /// </summary>
  void RefreshGestureSystem() {
    var gestureHandlers = new List<IGestureHandler>();
    gestureHandlers.Add(imgGestures);
    foreach (var guiBlocker in guiBlockers) {
      gestureHandlers.Add(guiBlocker);
    }
    gestureSystem.Refresh(gestureHandlers);
  }

  List<GUIGesturesHandler> guiBlockers = new List<GUIGesturesHandler>();

  public ImageGestureHandler.ImgProps GetProps() {
    return imgGestures.GetProps();
  }

  void Awake() {
    markups.isEditModeAllowed = false;
    container = GetComponent<iGUIElement>();
    noImageCaption.Title = UserText.MessageNoScreenshot ;


    RefreshGestureSystem();

    // Both flags start false, so the gesture system stays inactive until the preview is made
    // visible and an image has loaded.
    gestureEnableFlags = new FlagsAllTrue((int)eGestureEnableFlags.COUNT);
    gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, false);
    gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, false);

    gestureEnableFlags.OnStateChanged += delegate(bool state) {
      gestureSystem.SetActive(state);
    };


    imgGestures.OnDoubleClick += OnDoubleClick ;
  }

  void OnDoubleClick() {
    if (doubleClick != null) {
      doubleClick(Input.mousePosition);
    }
  }

  enum eGestureEnableFlags {
    SelfVisible,
    ImgLoaded,

    COUNT
  }

  FlagsAllTrue gestureEnableFlags ;

  public void SetCaptionMarginFromRight(int margin) {
    noImageCaption.setMargin(new RectOffset(0, margin, 0, 0));
  }

  vim.Marker lastMarker ;
  /// <summary>
  /// Raised by Clear; GotTexture captures it so that a download ending after a later Clear gives
  /// its texture back instead of showing it.
  /// </summary>
  int previewRequestId ;
  List<vim.Marker.Markup> vimMarkups2Show ;

  public void Refresh(vim.Marker marker, List<vim.Marker.Markup> vimMarkups) {
    Clear();

    ToggleBackgrounds(true);

    ToggleIndicator(true);

    vimMarkups2Show = vimMarkups ;

    this.lastMarker = marker ;
    var localMarker = lastMarker ;
    // The closure captures the marker requested now; if another Refresh or ShowOnlySnapshot has
    // replaced lastMarker before the API answers, the result is ignored.
    System.Action<amazon.lib.Result, string> onDone = delegate(amazon.lib.Result result, string path) {
      if (lastMarker != localMarker) {
        return ;
      }
      ToggleIndicator(false);
      GotTexture(result, path);
    };

    vim.Marker.api.RequestSnapshot(marker, false, onDone);
  }


  public void ShowOnlySnapshot(vim.Marker marker, vim.Marker.MarkupsComment comment) {
    Clear();
    ToggleBackgrounds(true);
    ToggleIndicator(true);

    // Attachments are shown without markup overlays.
    vimMarkups2Show = null ;

    this.lastMarker = marker ;
    var localMarker = lastMarker ;
    System.Action<amazon.lib.Result, string> onDone = delegate(amazon.lib.Result result, string path) {
      if (lastMarker != localMarker) {
        return ;
      }
      ToggleIndicator(false);
      GotTexture(result, path);
    };

    vim.Marker.api.RequestAttachment(marker, comment, false, onDone, false);
  }

  public void ShowNoIssueSnapshot() {
    Clear();
    ToggleBackgrounds(false);
  }


  public void Clear() {
    previewRequestId++;
    gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, false);
    SetPreview(null);
    markups.Visible = false;
    markups.Clear();
    vimMarkups2Show = null ;
    ToggleIndicator(false);
  }

  void GotTexture(amazon.lib.Result result, string path) {
    // An empty or null path means there is no image: the no-image panel replaces the image area
    // and no download starts.
    if (string.IsNullOrEmpty(path)) {
      ToggleBackgrounds(false);
      SetPreview(null);
      return ;
    }
    ToggleIndicator(true);

    var requestId = previewRequestId ;
    ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point, delegate(Texture texture) {
      // E.g. Clear raised the id from 4 to 5 while this download ran; 4 != 5, so the texture is
      // returned to the cache and not shown.
      if (requestId != previewRequestId) {
        TextureCache.UnUse(texture);
        return ;
      }
      OnRequestComplete(texture);
    });
  }

  void ToggleBackgrounds(bool showImage) {
    noImagePanel.setEnabled(!showImage);
    imageContainer.setEnabled(showImage);
  }

  void OnRequestComplete(Texture texture) {
    ToggleIndicator(false);
    SetPreview(texture);
    // A failed download leaves the ImgLoaded flag false and shows the no-image panel.
    gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, texture != null);
    if (texture == null) {
      noImagePanel.setEnabled(true);
    }
  }

  void ToggleIndicator(bool visible) {
    if (indicator != null) {
      indicator.setEnabled(visible);
    }
  }

  void SetPreview(Texture texture) {
    TextureCache.RefreshGameObjectTexture(image, texture);
    if (texture != null) {
      image.setWidth(texture.width);
      image.setHeight (texture.height);

      this.imgGestures.Fit();

      if (vimMarkups2Show != null  && vimMarkups2Show.Any()) {
        // Markups are laid over the image's current rect; the last argument is 0.75 of the texture
        // width, e.g. 768 for a 1024-pixel image.
        markups.ShowMarkups(vimMarkups2Show, true, imgGestures.GetRect(), texture.width * 0.75f );
        markups.Visible = true ;
      } else {
        markups.Clear();
        markups.Visible = false ;
      }

    }
  }

  /// <summary>
  /// While markups are shown they are realigned every frame, so they follow the image rect as it
  /// changes.
  /// </summary>
  void Update() {
    if ( ! Visible || !markups.Visible) {
      return;
    }
    markups.SetImageRect (imgGestures.GetRect());
  }

  void OnDestroy() {
    TextureCache.UnuseTexture(image);
  }


  /// <summary>
  /// Zooming and fitting do nothing while the gesture system is inactive.
  /// </summary>
  public void ZoomIn() {
    if (gestureSystem.IsActive) {
      imgGestures.ZoomIn();
    } 
  }

  public void ZoomOut() {
    if (gestureSystem.IsActive) {
      imgGestures.ZoomOut();
    }
  }

  public void FitToScreen(Rect rect) {
    if (gestureSystem.IsActive) {
      imgGestures.Fit();
    } 
  }
}
