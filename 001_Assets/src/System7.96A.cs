/*
 * Resets the static StartupSettings to defaults when the component wakes, then overwrites them
 * from an XML file in the streaming assets folder by matching element attributes to property names
 * through reflection. DocumentView keeps a zoom and pan offset for each page of a vector document
 * that VectorDocumentProcessor parses asynchronously. Until the parse callback delivers the page
 * list, its getters return neutral values and its setters do nothing. Render requests are sent
 * only after some state has changed. The remaining classes carry data between the view and the
 * processor, and VectorDocumentMarkup pushes one markup's state into a native handle.
 */
namespace config {
    public sealed class StartupSettingsManager : UnityEngine.MonoBehaviour {
        public const string ConfigurationFileName = "viewer.config";
        public StartupSettingsManager() {
        }
        /// <summary>
        /// Defaults are assigned before loading so that any setting missing from the file, or a
        /// file that cannot be read, leaves these values in place; HaveBeenInitialized stays false
        /// for the whole load.
        /// </summary>
        private void Awake() {
            StartupSettings.StartUpAction = StartupSettings.StartUpActionEnum.ShowProjectsWindow;
            StartupSettings.ServerMode = settings.ServerModeEnum.Production;
            StartupSettings.Revision = "0";
            StartupSettings.IsBinaryConsolidated = true;
            StartupSettings.Language = settings.SupportedLanguageEnum.None;
            StartupSettings.RunDorviLin = false;
            StartupSettings.HaveBeenInitialized = false;
            string configPath = System.IO.Path.Combine(Platform.StreamingAssetsPath, ConfigurationFileName);
            Helper.Load(configPath);
            // This runs after the file is applied, so a file value of RunDorviLin is overridden
            // whenever IsBinaryConsolidated ends up true.
            if (StartupSettings.IsBinaryConsolidated) {
                StartupSettings.RunDorviLin = false;
            }
            StartupSettings.HaveBeenInitialized = true;
            UnityEngine.Debug.Log("Loaded startup settings:\n    " + StartupSettings.ToString2());
        }
    }
    internal static class Helper {
        /// <summary>
        /// On Android the path is turned into a URI and fetched through WWW, while other platforms
        /// open it as a file. Any exception is logged and leaves the stream null, so the overload
        /// below returns without changing any setting.
        /// </summary>
        public static void Load(string path) {
            System.IO.Stream stream = null;
            try {
                if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android) {
                    if (!aux.ProjectHelper.IsUri(path)) {
                        path = aux.ProjectHelper.ToUri(path);
                    }
                    using (UnityEngine.WWW request = new UnityEngine.WWW(path)) {
                        // Spins on the calling thread until the request finishes, so Awake blocks
                        // until the file is read.
                        while (!request.isDone) {
                        }
                        // On a request error the stream stays null and the defaults survive.
                        if (string.IsNullOrEmpty(request.error)) {
                            stream = new System.IO.MemoryStream(request.bytes);
                        }
                    }
                } else {
                    stream = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                }
            } catch (System.Exception exception) {
                UnityEngine.Debug.LogException(exception);
                stream = null;
            }
            // The overload only reads the stream, so it is disposed here after the settings are
            // applied.
            Load(stream);
            if (stream != null) {
                stream.Dispose();
            }
        }
        /// <summary>
        /// Expects a root element whose children each carry a name attribute naming a public static
        /// StartupSettings property, matched without regard to case, with the value as inner text.
        /// The child element's own name is ignored, so a child with name="revision" and text 12
        /// sets Revision to "12".
        /// </summary>
        private static void Load(System.IO.Stream stream) {
            if (stream == null) {
                return;
            }
            try {
                // DTDs are prohibited and no resolver is set, so the reader never loads external
                // entities or referenced files.
                System.Xml.XmlReaderSettings readerSettings = new System.Xml.XmlReaderSettings(){IgnoreWhitespace = true, IgnoreComments = true, DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null};
                System.Xml.XmlTextReader textReader = new System.Xml.XmlTextReader(stream){DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null};
                System.Xml.XmlReader reader = System.Xml.XmlReader.Create(textReader, readerSettings);
                System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                document.XmlResolver = null;
                document.Load(reader);
                System.Xml.XmlElement root = document.DocumentElement;
                System.Type settingsType = typeof(StartupSettings);
                foreach (System.Xml.XmlNode node in root.ChildNodes) {
                    // Each child has its own try block, so a child without a name attribute, or
                    // with a value that will not convert, logs a warning and the loop moves on.
                    try {
                        string name = node.Attributes["name"].Value;
                        System.Reflection.PropertyInfo property = settingsType.GetProperty(name, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                        if (property != null) {
                            // Enums are parsed by member name with the case-sensitive overload.
                            // Other types go through ChangeType with the invariant culture, so a
                            // float must be written as 1.5 and not 1,5.
                            object value = property.PropertyType.IsEnum ? System.Enum.Parse(property.PropertyType, node.InnerText) : System.Convert.ChangeType(node.InnerText, property.PropertyType, System.Globalization.CultureInfo.InvariantCulture);
                            property.SetValue(settingsType, value, null);
                        } else {
                            DebugConsole.LogWarning("Can't find property '{0}' in type '{1}'", new object[]{name, settingsType.Name});
                        }
                    } catch (System.Exception exception) {
                        DebugConsole.LogWarning("{0}", new object[]{exception});
                    }
                }
            } catch (System.Exception exception) {
                DebugConsole.LogError("{0}", new object[]{exception});
            }
        }
    }
}
/// <summary>
/// Per-page zoom and position arrays are created only when parsing completes. Before then Zoom
/// reads 1, Position reads zero and both setters are ignored.
/// </summary>
public class DocumentView {
    public System.Action OnPositionChanged;
    private float[] zoom_;
    private UnityEngine.Vector2[] position_;
    private int page_;
    private int rotation;
    private bool renderInvalidated;
    private bool forceRedrawFullView;
    private System.Collections.Generic.List<VectorDocumentPageDesc> pageDescriptions;
    private System.Action<DocumentView> OnOpened;
    /// <summary>
    /// The requested page, zoom and offset are applied inside the open callback because the setters
    /// do nothing until SetPages allocates the arrays. Page is set first so that Zoom and Position
    /// land on that page; an out-of-range pageIdx is ignored and page 0 is used.
    /// </summary>
    public DocumentView(string path, int pageIdx, float zoom, UnityEngine.Vector2 offset, int rotation, System.Action<DocumentView> onOpened = null) {
        if (path == null) {
            throw new System.ArgumentNullException("path", "Parameter should not be null");
        }
        Init(path, pageIdx, rotation, new System.Action<DocumentView>((DocumentView docView) => {
            Page = pageIdx;
            Zoom = zoom;
            Position = offset;
            if (onOpened != null) {
                onOpened.Invoke(this);
            }
            return;
        } ));
    }
    public string DocumentPath {
        get;
        private set;
    }
    public int TotalPages {
        get {
            if (pageDescriptions == null) {
                return 0;
            }
            return pageDescriptions.Count;
        }
    }
    /// <summary>
    /// Indexed by the current page, so switching pages restores that page's own zoom; a real change
    /// marks the render dirty and raises OnPositionChanged.
    /// </summary>
    public float Zoom {
        get {
            if (zoom_ == null) {
                return 1f;
            }
            return zoom_[page_];
        }
        set {
            if (zoom_ == null) {
                return;
            }
            if (UnityEngine.Mathf.Approximately(value, zoom_[page_])) {
                return;
            }
            zoom_[page_] = value;
            renderInvalidated = true;
            if (OnPositionChanged != null) {
                OnPositionChanged.Invoke();
            }
        }
    }
    /// <summary>
    /// Fits the sheet's aspect ratio inside the viewport. For extents 200x100 (aspect 2) and a
    /// viewport of 800x600 (aspect 1.33), 2 &gt; 1.33, so the result is 800x400. Before loading,
    /// the viewport itself is returned.
    /// </summary>
    public UnityEngine.Vector2 InitialSize(UnityEngine.Vector2 viewport) {
        UnityEngine.Vector2 size = UnityEngine.Vector2.one;
        if (Extents.x == 0 || Extents.y == 0) {
            return viewport;
        }
        float aspect = Extents.x / Extents.y;
        if (aspect > viewport.x / viewport.y) {
            size.x = viewport.x;
            size.y = viewport.x / aspect;
        } else {
            size.y = viewport.y;
            size.x = viewport.y * aspect;
        }
        return size;
    }
    public UnityEngine.Rect CurrentSheetRect(UnityEngine.Vector2 viewport) {
        UnityEngine.Vector2 size = InitialSize(viewport) * Zoom;
        // Position is the offset of the sheet's centre from the viewport's centre. With an 800x600
        // viewport, an 800x400 sheet, zoom 1 and zero position, the origin is (0,100).
        UnityEngine.Vector2 origin = viewport / 2 + Position - size / 2;
        UnityEngine.Rect rect = new UnityEngine.Rect(origin, size);
        return rect;
    }
    public float GetPointsWidth() {
        if (Extents.x == 0 || Extents.y == 0) {
            UnityEngine.Debug.LogError("requesting sheet real size before it is loaded");
            UnityEngine.Vector2 size = InitialSize(new UnityEngine.Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height));
            return size.x * 0.75f;
        }
        return Extents.x;
    }
    public int Page {
        get {
            return page_;
        }
        set {
            // Before pages load, TotalPages is 0, so every assignment is ignored.
            if (value == page_ || value < 0 || value >= TotalPages) {
                return;
            }
            page_ = value;
            renderInvalidated = true;
        }
    }
    /// <summary>
    /// A write-only shortcut that adds to the current page's position through the Position setter,
    /// so it raises the same notification.
    /// </summary>
    public UnityEngine.Vector2 DeltaPosition {
        set {
            if (position_ == null) {
                return;
            }
            Position += value;
        }
    }
    public UnityEngine.Vector2 Position {
        get {
            if (position_ == null) {
                return new UnityEngine.Vector2(0, 0);
            }
            return position_[page_];
        }
        set {
            if (position_ == null) {
                return;
            }
            if (UnityEngine.Mathf.Approximately(value.x, position_[page_].x) && UnityEngine.Mathf.Approximately(value.y, position_[page_].y)) {
                return;
            }
            position_[page_] = value;
            renderInvalidated = true;
            if (OnPositionChanged != null) {
                OnPositionChanged.Invoke();
            }
        }
    }
    public UnityEngine.Vector2 Extents {
        get {
            if (pageDescriptions == null) {
                return UnityEngine.Vector2.zero;
            }
            UnityEngine.Vector2 extents = pageDescriptions[page_].extents;
            // Odd rotation values swap width and height, so rotation 1 turns 200x100 extents into
            // 100x200.
            if ((rotation & 1) == 1) {
                return new UnityEngine.Vector2(extents.y, extents.x);
            }
            return extents;
        }
    }
    /// <summary>
    /// Zooms about inputOffset. The clamped zoom is used to recompute the factor actually applied,
    /// so the shift matches it: at Zoom 40 with dzoom 2, newZoom 80 clamps to 50 and dzoom becomes
    /// 1.25. The shift is then (inputOffset - Position) * -0.25, which keeps the point under the
    /// input fixed on screen.
    /// </summary>
    public void ChangeZoom(float dzoom, UnityEngine.Vector2 inputOffset) {
        float newZoom = Zoom * dzoom;
        newZoom = UnityEngine.Mathf.Clamp(newZoom, 0.25f, 50f);
        dzoom = newZoom / Zoom;
        UnityEngine.Vector2 shift = (inputOffset - Position) * (1f - dzoom);
        Zoom *= dzoom;
        Position += shift;
    }
    public bool IsReady() {
        return VectorDocumentProcessor.Instance.IsDocumentParsed(DocumentPath);
    }
    /// <summary>
    /// Called from the parse callback. Every page is reset to zoom 1 and zero position before
    /// OnOpened runs, so the constructor's callback overwrites these defaults only for its chosen
    /// page.
    /// </summary>
    private void SetPages(System.Collections.Generic.List<VectorDocumentPageDesc> _pageDescriptions) {
        pageDescriptions = _pageDescriptions;
        zoom_ = new float[pageDescriptions.Count];
        position_ = new UnityEngine.Vector2[pageDescriptions.Count];
        for (int i = 0; i < pageDescriptions.Count; i++) {
            zoom_[i] = 1f;
            position_[i].x = 0f;
            position_[i].y = 0f;
        }
        if (OnOpened != null) {
            OnOpened.Invoke(this);
        }
        renderInvalidated = true;
        forceRedrawFullView = false;
    }
    private void Init(string path, int pageIndex, int rotation, System.Action<DocumentView> onOpened) {
        DocumentPath = path;
        this.rotation = rotation;
        OnOpened = onOpened;
        // The parse callback is the only place that fills pageDescriptions, so readiness depends
        // on when the processor invokes it.
        VectorDocumentProcessor.Instance.AsyncRequestParseDocument(path, new System.Action<System.Collections.Generic.List<VectorDocumentPageDesc>>((System.Collections.Generic.List<VectorDocumentPageDesc> pageDescs) => {
            SetPages(pageDescs);
            return;
        } ));
    }
    public void SetRotation(int rotation) {
        this.rotation = rotation;
        renderInvalidated = true;
    }
    /// <summary>
    /// Clearing pageDescriptions makes TotalPages return 0 and stops RenderDocumentView from
    /// issuing requests.
    /// </summary>
    public void Close() {
        if (DocumentPath != null) {
            VectorDocumentProcessor.Instance.AsyncCloseDocument(DocumentPath);
            DocumentPath = null;
            pageDescriptions = null;
        }
    }
    /// <summary>
    /// Unlike ordinary state changes, this also asks the next render to redraw the full view.
    /// </summary>
    public void InvalidateRender() {
        renderInvalidated = true;
        forceRedrawFullView = true;
    }
    /// <summary>
    /// Each state change produces at most one render request: both flags are cleared after queuing,
    /// so a full redraw is requested only once per InvalidateRender.
    /// </summary>
    public void RenderDocumentView(UnityEngine.Texture texture, bool renderMarkupsWithDocuments, bool flip) {
        if (!renderInvalidated || pageDescriptions == null) {
            return;
        }
        VectorDocumentProcessor.Instance.AsyncRenderDocument(DocumentPath, Page, Position, Zoom, rotation, texture, this, renderMarkupsWithDocuments, flip, forceRedrawFullView);
        forceRedrawFullView = false;
        renderInvalidated = false;
    }
    public string TraceDocumentView(UnityEngine.Vector2 pos) {
        if (!IsReady()) {
            return null;
        }
        return VectorDocumentProcessor.Instance.TraceDocument(DocumentPath, page_, pos);
    }
    /// <summary>
    /// Selection is forwarded to the processor and the view is marked dirty so the next render
    /// shows it.
    /// </summary>
    public void ChangeObjectSelection(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, bool>> selection) {
        VectorDocumentProcessor.Instance.AsyncChangeSelection(DocumentPath, selection);
        renderInvalidated = true;
    }
    public void GetObjectDesc(string id) {
        VectorDocumentProcessor.Instance.GetObjectDesc(DocumentPath, id);
    }
    public void GetOtherData() {
    }
}
/// <summary>
/// extents hold the page size before rotation, and DocumentView swaps them for odd rotations.
/// </summary>
public sealed class VectorDocumentPageDesc {
    public string name;
    public UnityEngine.Vector2 extents = default(UnityEngine.Vector2);
    public System.IntPtr handle = System.IntPtr.Zero;
    public VectorDocumentPageDesc() {
    }
}
internal sealed class VectorDocumentData {
    public System.IntPtr handle;
    public System.Collections.Generic.List<VectorDocumentPageDesc> pagesDesc = new System.Collections.Generic.List<VectorDocumentPageDesc>();
    public VectorDocumentData(System.IntPtr _handle, System.Collections.Generic.List<VectorDocumentPageDesc> _pagesDesc) {
        handle = _handle;
        pagesDesc = _pagesDesc;
    }
}
public sealed class VectorDocumentSheetPreviewDesc {
    public string thumbPath;
    public string previewOCRpath;
    public string sheetNameOCR;
    public VectorDocumentSheetPreviewDesc() {
    }
}
public sealed class VectorDocumentDesc {
    public System.Collections.Generic.List<VectorDocumentSheetPreviewDesc> previewDescs = new System.Collections.Generic.List<VectorDocumentSheetPreviewDesc>();
    /// <summary>
    /// Holds -1 until a page count is assigned.
    /// </summary>
    public int pagesCount = -1;
    public VectorDocumentDesc() {
    }
}
public sealed class VectorDocumentDescResult {
    public System.Collections.Generic.List<VectorDocumentDesc> docsDesc;
    public bool success;
    public VectorDocumentDescResult() {
    }
}
public sealed class VectorDocumentRenderedSheetDesc {
    public vib.Project.Sheet sheet;
    public UnityEngine.Vector2 imageSize;
    public byte[] pixels;
    public int length;
    public VectorDocumentRenderedSheetDesc() {
    }
}
internal sealed class CanceledTexture {
    public int instId;
    public UnityEngine.Texture2D texture;
    public CanceledTexture(int instId, UnityEngine.Texture2D texture) {
        this.instId = instId;
        this.texture = texture;
    }
}
internal sealed class VectorDocumentMarkup {
    public System.IntPtr handle;
    public VectorDocumentProcessor.MarkupData data;
    public bool deleted;
    public VectorDocumentMarkup() {
        handle = System.IntPtr.Zero;
        data = default(VectorDocumentProcessor.MarkupData);
        deleted = false;
    }
    /// <summary>
    /// Returns false for a deleted markup after clearing its native handle, if one exists.
    /// Otherwise it creates a handle when asked to or when none exists yet, then copies data into
    /// it and returns true.
    /// </summary>
    public bool Update(bool bNewHandle) {
        if (deleted) {
            if (handle != System.IntPtr.Zero) {
                VectorDocumentProcessor.Instance.DoClearMarkup(handle);
            }
            return false;
        }
        if (bNewHandle || handle == System.IntPtr.Zero) {
            VectorDocumentProcessor.Instance.DoCreateMarkup(data.markupType, ref handle);
        }
        VectorDocumentProcessor.Instance.DoUpdateMarkup(handle, ref data);
        return true;
    }
}
