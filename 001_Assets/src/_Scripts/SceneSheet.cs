/*
 * Shows a sheet viewport in the 3D scene as a flat set of textured tiles built from a tiled image
 * with several resolution levels. Only the tiles near where the camera looks are kept loaded.
 * SetSheet requests the sheet content and opens the tiled image in a callback. It then hands the
 * image to OpenSheet, which builds per-level parameters and empty tile slots, creates every tile
 * of one coarse level and places the container on the viewport plane. Two coroutines started in
 * Awake then poll for the object's lifetime. LoadUnload creates and destroys finer tiles around
 * the camera's gaze, and UpdateTilesOrder moves the finer layers to one side of the plane. Clear
 * tears everything down; it runs before any new sheet opens and when revision control reports the
 * shown sheet removed or its body changed.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using ui;
using application.gui.common;

using vim;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using static vib.Project;
using aux;
using amazon.lib;

using Debug = UnityEngine.Debug;
using Vector3 = UnityEngine.Vector3;

public class SceneSheet : MonoBehaviour {
    /// <summary>
    /// Listeners get the sheet UUID, port id and container position after a sheet opens, and null,
    /// null and Vector3.zero after Clear.
    /// </summary>
    public event Action<String, String, Vector3> sheetChanged;
    /// <summary>
    /// Raised after every move, with the container's world position.
    /// </summary>
    public event Action<Vector3> positionChanged;

    public MySheetTiles sheetTiles { get; private set; }
    /// <summary>
    /// Null until OpenSheet has run. Clear does not reset sheetTiles, so use IsActive, not this, to
    /// tell whether a sheet is shown.
    /// </summary>
    public vim.SSheet sheet {
        get {
            if (sheetTiles == null) {
                return null;
            }
            return sheetTiles.sheet;
        }
    }
    public vim.SViewPort sheetPort { get; private set; }

    /// <summary>
    /// mip[z].row[h].tileId[w] names tile column w, row h of level z, and level 0 has the most
    /// pixels. Closed and set to null by Clear.
    /// </summary>
    private vim.TiledImage tiledImageDescriptor = null;

    private GameObject tilesContainer = null;
    private Transform sheetTransform = null;
    private Transform cameraTransform = null;

    /// <summary>
    /// Viewport rectangle from SheetsHelper.GetPortRect. It is scaled by each level's pixel size in
    /// GetSheetParams and maps viewport uv to sheet coordinates in LoadUnload.
    /// </summary>
    private Rect portRect;
    /// <summary>
    /// Set in OpenSheet from the descriptor. With tileSize 256 and borderSize 2, uniqueImgSize is
    /// 252, border 4, sizeAborder 256 and fullSize 260. sizeAborder is the tile stride in pixels
    /// and works out equal to tileSize; fullSize is the divisor that turns pixel extents into
    /// texture uv in CreateTile.
    /// </summary>
    private float border;
    private float sizeAborder;
    private float fullSize;
    private float uniqueImgSize;

    private class SheetParams {
        public int zoom;
        public Vector2 realSheetSizePixels;
        public Rect portRectPixels;
        public float pixels2units;
        public Vector3 tilesOffset;
        public Material maskMaterial;
    };

    /// <summary>
    /// Distance of the fully built level from the last mip: OpenSheet creates every tile of level
    /// mip.Count - 1 - worseZoom.
    /// </summary>
    private int worseZoom;
    // brush radius means + - brushRadius to left bottom right top sides
    private List<SheetParams> zoom2sheetParams = new List<SheetParams>();
    /// <summary>
    /// One flat list per level, holding the tile at index w + h * width or null. OpenSheet sizes a
    /// list for every level, and zoom2sheetParams holds the matching parameters at the same index.
    /// </summary>
    private List<List<GameObject>> zoom2tiles = new List<List<GameObject>>();
    /// <summary>
    /// Depth step between levels: level z sits z * zoomsDelta off the plane, so level 0 lies on it
    /// and coarser levels stack further out.
    /// </summary>
    private float zoomsDelta = 0.1f;
    private int createBrushSize = 2;
    private int delteBrushRadius = 2;
    /// <summary>
    /// LoadUnload streams only levels below mip.Count - generateZoomFrom, so the coarsest
    /// generateZoomFrom levels are never loaded tile by tile.
    /// </summary>
    private int generateZoomFrom = 1;
    /// <summary>
    /// Side of the plane, +1 or -1, on which tiles of levels above 0 are placed. CreateTile applies
    /// it and UpdateTilesOrder updates it.
    /// </summary>
    private int lastTilesSign = 1;

    /// <summary>
    /// Set by OpenSheet so that the next UpdateTilesOrder pass rewrites tile depths even when the
    /// side has not changed.
    /// </summary>
    private bool forceTilesSignUpdate;

    /// <summary>
    /// The container starts inactive, so both coroutines only poll until a sheet opens. Mobile
    /// players get a 2-tile create brush, delete radius 2 and the last mip as the built level.
    /// Other platforms get a 3-tile brush, radius 4 and the second-to-last mip built. On both, the
    /// streamed levels are exactly those finer than the built one.
    /// </summary>
    void Awake() {
        cameraTransform = aux.UnityHelpers.Camera3d.transform;

        tilesContainer = new GameObject("sheet tiles container");
        tilesContainer.SetActive(false);
        sheetTransform = tilesContainer.transform;

        StartCoroutine(UpdateTilesOrder());
        StartCoroutine(LoadUnload());

        if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer) {
            createBrushSize = 2;
            delteBrushRadius = 2;
            worseZoom = 0;
            generateZoomFrom = 1;
        }
        else {
            createBrushSize = 3;
            delteBrushRadius = 4;
            worseZoom = 1;
            generateZoomFrom = 2;
        }

        Singleton<RevisionControl>.Instance.Prj4_RemovedDocuments += HandleRemovedSheets;
        Singleton<RevisionControl>.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;
    }

    public bool IsActive() {
        return tilesContainer.activeSelf && sheetTiles != null && sheetPort != null;
    }

    public Transform GetSheetContainer() {
        return sheetTransform;
    }

    /// <summary>
    /// Destroys every tile with its materials and mesh, empties both per-level lists and hides the
    /// container. It then evicts the cached textures of the streamed levels, closes the image and
    /// reports an empty sheet. sheetTiles and sheetPort keep their values, but IsActive turns false
    /// because the container is inactive.
    /// </summary>
    public void Clear() {
        foreach (var list in zoom2tiles) {
            foreach (var t in list) {
                if (t != null) {
                    DestroyTile(t);
                }
            }
        }
        zoom2tiles.Clear();
        zoom2sheetParams.Clear();

        tilesContainer.SetActive(false);
        if (tiledImageDescriptor != null) {
            // Covers the same level range that LoadUnload streams.
            for (int manySizedImagesCounter = 0; tiledImageDescriptor.mip != null && manySizedImagesCounter < tiledImageDescriptor.mip.Count - generateZoomFrom; ++manySizedImagesCounter) {
                int width = tiledImageDescriptor.mip[manySizedImagesCounter].row[0].tileId.Count;
                int rows = tiledImageDescriptor.mip[manySizedImagesCounter].row.Count;

                for (int j = 0; j < rows; ++j) {
                    for (int i = 0; i < width; ++i) {
                        string tileId = tiledImageDescriptor.mip[manySizedImagesCounter].row[j].tileId[i];
                        Singleton<TilesTextureCache>.Instance.RemoveTileTextureFromCache(tileId);
                    }
                }
            }

            tiledImageDescriptor.Close();
            tiledImageDescriptor = null;
        }

        if (sheetChanged != null) {
            sheetChanged(null, null, Vector3.zero);
        }
    }

    /// <summary>
    /// Ignored when no sheet is shown. Otherwise it only slides the plane along its normal.
    /// </summary>
    public void PositionSheet(Vector3 pos) {
        if (IsActive()) {
            MoveSheet2Position(pos);
        }
    }

    /// <summary>
    /// Unlike PositionSheet, this moves the container in any direction, including within its own
    /// plane.
    /// </summary>
    public void MoveSheet(Vector3 delta) {
        sheetTransform.position += delta;

        SendPositionChanged();
    }

    /// <summary>
    /// A null UUID clears the view. The same sheet and port only shift the plane. Otherwise the
    /// sheet and port are looked up and loaded, and nothing changes when either is not found.
    /// </summary>
    public void SetSheetFromCameraShare(string sheetUUID, string portID, Vector3 pos) {
        if (sheetUUID == null) {
            Clear();
        }
        else {
            if (IsActive() && sheetTiles.UUID == sheetUUID && sheetPort.Id == portID) {
                MoveSheet2Position(pos);
            }
            else {
                MySheetTiles tilesByUUID = SheetsHelper.GetSheetTilesByUUID(sheetUUID);
                if (tilesByUUID != null) {
                    SViewPort port = tilesByUUID.sheet.viewPorts.Find(p => { return p.Id == portID; });
                    if (port != null) {
                        SetSheet(tilesByUUID, port, pos);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Places the plane at the origin of the viewport matrix, which is the port's own plane.
    /// </summary>
    public void SetSheet(MySheetTiles tiles, vim.SViewPort port, bool lookAtSheet = false) {
        Matrix4x4 tr = SheetsHelper.GetViewportMatrix(tiles.sheetDoc, port);
        SetSheet(tiles, port, tr.MultiplyPoint(Vector3.zero), lookAtSheet);
    }

    /// <summary>
    /// When the same sheet and port are already shown, only the plane moves. Otherwise the current
    /// sheet is cleared at once and the content is requested. The new sheet opens later, and only
    /// if the request returns OK and the named tiled image opens; on failure the view stays empty.
    /// </summary>
    public void SetSheet(MySheetTiles tiles, vim.SViewPort port, Vector3 pos, bool lookAtSheet = false, bool retryOnForbidden = true) {
        if (IsActive()) {
            if (sheet.id.ToString() == tiles.sheet.guid && sheetPort.Id == port.Id) {
                MoveSheet2Position(pos);
                return;
            }
        }

        Action<ResultInfo, string> newSheetLoaded = (result, sheetName) => {
            if (result.res == Result.OK) {
                TiledImage im = MiscFilesAPI.Instance.OpenTiledImage(sheetName);
                if (im == null) {
                    return;
                }
                OpenSheet(tiles, port, im, pos, lookAtSheet);
            }
        };

        Clear();

        RevisionControl.Prj4_RequestContent(tiles.Body,
            vib.Project.ContentSubtype.JSON_FOLDER, newSheetLoaded);
    }

    /// <summary>
    /// Clears the view when a change to the shown sheet touches its body element, unless the sheet
    /// body type is COLLADA.
    /// </summary>
    private void HandleChangedDocuments(System.Collections.Generic.List<DocumentChange> docChanges) {
        if (!IsActive() || docChanges == null || sheetTiles == null) {
            return;
        }

        int ind = docChanges.FindIndex(d => { return d.doc.UUID == sheetTiles.UUID; });
        if (ind < 0) {
            return;
        }

        if ((docChanges[ind].fields & RevisionControl.FieldChange.BODY_ELEMENT) != 0 &&
            sheetTiles.sheetDoc.BodyType != Sheet.BodyTypeEnum.COLLADA) {
            Clear();
        }
    }

    private void HandleRemovedSheets(System.Collections.Generic.List<IDocument> docChanges) {
        if (!IsActive() || docChanges == null || sheetTiles == null) {
            return;
        }

        if (docChanges.Exists(d=> { return d.UUID == sheetTiles.UUID; })) {
            Clear();
        }
    }

    private void SendPositionChanged() {
        if (positionChanged != null) {
            positionChanged(sheetTransform.position);
        }
    }

    /// <summary>
    /// The sign of the dot product between the sheet's forward axis and the camera-to-sheet
    /// direction tells which side the camera is on; a zero result counts as +1. When the sign
    /// changes, every tile of level 1 and up gets depth sign * |z|, so all layers flip together.
    /// Level 0 is skipped because its depth is 0. The loop polls every 0.3 s while visible and
    /// every 1 s otherwise.
    /// </summary>
    private IEnumerator UpdateTilesOrder() {
        while (true) {
            if (tilesContainer.activeSelf) {
                int sign = (int)Mathf.Sign(Vector3.Dot(sheetTransform.forward, (sheetTransform.position - cameraTransform.position).normalized));
                if (sign == 0) {
                    sign = 1;
                }
                if (lastTilesSign != sign || forceTilesSignUpdate) {
                    forceTilesSignUpdate = false;

                    lastTilesSign = sign;

                    for (int manySizedImagesCounter = 1; manySizedImagesCounter < zoom2tiles.Count; ++manySizedImagesCounter) {
                        foreach (var tile in zoom2tiles[manySizedImagesCounter]) {
                            if (tile != null) {
                                Vector3 pos = tile.transform.localPosition;
                                tile.transform.localPosition = new Vector3(pos.x, pos.y, lastTilesSign * Mathf.Abs(pos.z));
                            }
                        }
                    }
                }
                yield return new WaitForSeconds(0.3f);
            }
            else {
                yield return new WaitForSeconds(1.0f);
            }
        }
    }

    /// <summary>
    /// Every 0.3 s, casts the camera's forward ray onto the sheet plane. Only a hit in front of the
    /// camera counts. The hit is turned into viewport uv and then, per streamed level, into the
    /// tile column w and row h under the gaze. Tiles are created in a brush around (w, h), and
    /// tiles at least delteBrushRadius away on either axis are destroyed.
    /// </summary>
    private IEnumerator LoadUnload() {
        while (true) {
            if (tilesContainer.activeSelf && sheet != null) {
                //find hit on surface
                Plane sheetPlane = new Plane(sheetTransform.forward, sheetTransform.position);

                Ray viewDir = new Ray(cameraTransform.position, cameraTransform.forward);
                float dist;
                if (sheetPlane.Raycast(viewDir, out dist) && dist > 0) {
                    Vector3 hit = viewDir.origin + viewDir.direction * dist;
                    Vector2 uv;
                    SheetsHelper.ProjectOnViewport(sheetTiles.sheetDoc, hit, sheetPort, out uv);

                    for (int zoom = 0; zoom < tiledImageDescriptor.mip.Count - generateZoomFrom; ++zoom) {
                        int width = tiledImageDescriptor.mip[zoom].row[0].tileId.Count;
                        int height = tiledImageDescriptor.mip[zoom].row.Count;

                        if (width <= 0 || height <= 0) {
                            Debug.LogError("strange sheet width or height");
                            continue;
                        }

                        // uv to [sheetUl, sheetBr]
                        Vector2 uvSheet = new Vector2(uv.x * portRect.width, uv.y * portRect.height) + portRect.position;

                        // uv in tiledSheet coords
                        Vector2 tiledSheetSize = new Vector2(width * sizeAborder, height * sizeAborder);
                        Vector2 realSheetSize = zoom2sheetParams[zoom].realSheetSizePixels;
                        // The tile grid spans width * sizeAborder pixels, which can exceed the
                        // level's pixel size, so the sheet fraction is rescaled to the grid.
                        // Example: a 1000-pixel level with 4 tiles of 256 gives a 1024-pixel grid.
                        // uvSheet.x 0.5 becomes 500 / 1024 ≈ 0.488, which times 4 is 1.95, so w is
                        // 1.
                        Vector2 uvTiledSheet = new Vector2(uvSheet.x * realSheetSize.x / tiledSheetSize.x, uvSheet.y * realSheetSize.y / tiledSheetSize.y);

                        //tile size
                        Vector2 tileSize = new Vector2(1.0f / width, 1.0f / height);

                        //indices
                        int w = Mathf.FloorToInt(uvTiledSheet.x / tileSize.x);
                        int h = Mathf.FloorToInt(uvTiledSheet.y / tileSize.y);

                        //create new tiles
                        //special case
                        if (createBrushSize % 2 == 1) {
                            int half = Mathf.FloorToInt(createBrushSize / 2.0f);
                            for (int ih = h - half; ih <= h + half; ++ih) {
                                for (int iw = w - half; iw <= w + half; ++iw) {
                                    CreateTileIfNotExists(zoom, iw, ih);
                                }
                            }
                        }
                        else {
                            // An even brush can't be centred, so it extends toward the half of the
                            // hit tile the gaze falls in. With size 2 and grid coordinate 4.7,
                            // floor(5.2) differs from 4, so rows 4..5 are made; 4.2 gives rows
                            // 3..4.
                            int nextTileH = Mathf.FloorToInt(uvTiledSheet.y / tileSize.y + 0.5f) == h ? 0 : 1;
                            int nextTileW = Mathf.FloorToInt(uvTiledSheet.x / tileSize.x + 0.5f) == w ? 0 : 1;

                            int half = Mathf.RoundToInt(createBrushSize / 2.0f);
                            for (int ih = h - half + nextTileH; ih <= h + half + nextTileH - 1; ++ih) {
                                for (int iw = w - half + nextTileW; iw <= w + half + nextTileW - 1; ++iw) {
                                    CreateTileIfNotExists(zoom, iw, ih);
                                }
                            }
                        }
                        //remove not-visible tile
                        for (int ih = 0; ih < height; ++ih) {
                            for (int iw = 0; iw < width; ++iw) {
                                // On both platforms the delete radius exceeds the brush reach, so
                                // tiles made in this pass are never removed in the same pass.
                                if (Mathf.Abs(iw - w) >= delteBrushRadius || Mathf.Abs(ih - h) >= delteBrushRadius) {
                                    DestroyTileIfExists(zoom, iw, ih);
                                }
                            }
                        }
                    }
                }
            }

            yield return new WaitForSeconds(0.3f);
        }
    }

    /// <summary>
    /// Flies the camera to face the port centre from a distance that grows slower than the port
    /// size: a largest side of 100 gives 2 * 100^0.7 ≈ 50. When the absolute cosine between the
    /// view direction and world up exceeds 0.84, the direction and up vector are tilted 30 degrees
    /// about their cross axis.
    /// </summary>
    private void LookAtSheet() {
        if (IsActive()) {
            Vector2 min, max;
            SheetsHelper.GetSheetMinMax(sheetPort, out min, out max);
            Vector2 size = (max - min);

            float dist = 2 * Mathf.Pow(Mathf.Max(size.x, size.y), 0.7f);
            Vector3 viewDir = SheetsHelper.GetPortViewDir(sheetTiles.sheetDoc, sheetPort);
            Vector3 viewUp = -SheetsHelper.GetPortUp(sheetTiles.sheetDoc, sheetPort);

            if (Mathf.Abs(Vector3.Dot(viewDir, Vector3.up)) > 0.84) {
                // Around x axis to 30 degree
                Quaternion rot = Quaternion.AngleAxis(30, Vector3.Cross(viewUp, viewDir));
                viewDir = rot * viewDir;
                viewUp = rot * viewUp;
            }
            // Flips a downward-pointing up vector so that the camera stays upright.
            if (viewUp.y < 0) {
                viewUp = -viewUp;
            }

            Vector3 center = SheetsHelper.ConvertPortPos2Scene(sheetTiles.sheetDoc, sheetPort, new Vector2(0.5f, 0.5f));
            Singleton<AdvancedCamera>.Instance.FlyCamera(center - dist * viewDir, Quaternion.LookRotation(viewDir, viewUp));
        }
    }

    /// <summary>
    /// Brush indices past the sheet edges are ignored. CreateTile may return null; the slot then
    /// stays empty and is tried again on the next pass.
    /// </summary>
    private void CreateTileIfNotExists(int zoom, int w, int h) {
        if (w < 0 || h < 0) {
            return;
        }

        int width = tiledImageDescriptor.mip[zoom].row[0].tileId.Count;
        int height = tiledImageDescriptor.mip[zoom].row.Count;
        if (w >= width || h >= height) {
            return;
        }

        int arrInd = w + h * width;
        if (arrInd < 0 || arrInd > zoom2tiles[zoom].Count - 1) {
            return;
        }
        if (zoom2tiles[zoom][arrInd] == null) {
            zoom2tiles[zoom][arrInd] = CreateTile(h, w, zoom);
        }
    }

    /// <summary>
    /// Also evicts the tile's texture from the cache and nulls the slot, so a later pass can
    /// recreate the tile.
    /// </summary>
    private void DestroyTileIfExists(int zoom, int w, int h) {
        int width = tiledImageDescriptor.mip[zoom].row[0].tileId.Count;
        int arrInd = w + h * width;

        if (arrInd < 0 || arrInd > zoom2tiles[zoom].Count - 1) {
            return;
        }

        GameObject tile = zoom2tiles[zoom][arrInd];
        if (tile != null) {
            DestroyTile(tile.gameObject);
            string tileId = tiledImageDescriptor.mip[zoom].row[h].tileId[w];
            Singleton<TilesTextureCache>.Instance.RemoveTileTextureFromCache(tileId);
            zoom2tiles[zoom][arrInd] = null;
        }
    }

    /// <summary>
    /// Clears first, then shows nothing if the sheet has no outline or the image lacks a mip list,
    /// the built level, or that level's rows. sheetTiles, sheetPort, portRect and the size fields
    /// must be set before GetSheetParams and CreateTile run, because both read them.
    /// </summary>
    private void OpenSheet(MySheetTiles sheetTiles, vim.SViewPort port, vim.TiledImage image, Vector3 origPosition, bool lookAtSheet = false) {
        Clear();

        if (sheetTiles.sheet == null || sheetTiles.sheet.outline == null) {
            return;
        }

        if (image == null) {
            return;
        }
        tiledImageDescriptor = image;
        if (tiledImageDescriptor.mip == null) {
            Debug.Log(String.Format("TiledImage with name: {0} has null mip list.", image.Name));
            return;
        }
        // Clamped to 0, so an image with fewer than worseZoom + 1 levels still builds level 0.
        int idx = Mathf.Max(0, tiledImageDescriptor.mip.Count - 1 - worseZoom);
        if (tiledImageDescriptor.mip[idx] == null) {
            Debug.Log(String.Format("TiledImage with name: {0} has null mip at zoom {1}.", image.Name, idx));
            return;
        }
        if (tiledImageDescriptor.mip[idx].row == null || tiledImageDescriptor.mip[idx].row.Count == 0) {
            Debug.Log(String.Format("TiledImage with name: {0} has null or empty row list at mip at zoom {1}.", image.Name, idx));
            return;
        }

        this.sheetTiles = sheetTiles;
        this.sheetPort = port;
        portRect = SheetsHelper.GetPortRect(sheet, sheetPort);
        uniqueImgSize = tiledImageDescriptor.tileSize - 2 * tiledImageDescriptor.borderSize;
        border = 2 * tiledImageDescriptor.borderSize;
        sizeAborder = border + uniqueImgSize;
        fullSize = uniqueImgSize + 2.0f * border;

        // Parameters and slot lists are made for every level, including levels never streamed, so
        // list indices match mip indices.
        for (int zoom = 0; zoom < tiledImageDescriptor.mip.Count; ++zoom) {
            SheetParams prms = GetSheetParams(zoom);
            zoom2sheetParams.Add(prms);

            int width = tiledImageDescriptor.mip[zoom].row[0].tileId.Count;
            int height = tiledImageDescriptor.mip[zoom].row.Count;
            List<GameObject> l = new List<GameObject>();
            for (int i = 0; i < width * height; ++i) {
                l.Add(null);
            }
            zoom2tiles.Add(l);
        }

        tilesContainer.SetActive(true);
        sheetTransform.rotation = Quaternion.identity;

        // The built level is created in full at once, so the sheet shows at coarse resolution
        // before streaming adds detail.
        int cntW = tiledImageDescriptor.mip[idx].row[0].tileId.Count;
        int cntH = tiledImageDescriptor.mip[idx].row.Count;
        for (int i = 0; i < cntH; ++i) {
            for (int j = 0; j < cntW; ++j) {
                GameObject chank = CreateTile(i, j, idx);
                if (chank != null) {
                    zoom2tiles[idx][j + i * cntW] = chank;
                }
            }
        }

        Vector3 norm = SheetsHelper.GetPortViewDir(sheetTiles.sheetDoc, port);
        Vector3 up = SheetsHelper.GetPortUp(sheetTiles.sheetDoc, port);
        Matrix4x4 tr = SheetsHelper.GetViewportMatrix(sheetTiles.sheetDoc, port);
        // The container sits at the port origin and faces the port view direction. Tiles are
        // placed in local coordinates, so they follow it.
        sheetTransform.position = tr.MultiplyPoint(Vector3.zero);

        sheetTransform.rotation = Quaternion.LookRotation(norm, up);

        MoveSheet2Position(origPosition);
        if (sheetChanged != null) {
            sheetChanged(sheetTiles.UUID, sheetPort.Id, sheetTransform.position);
        }

        forceTilesSignUpdate = true;

        // Hands the container to SectionCut.LinkSheetPlane.
        Singleton<SectionCut>.Instance.LinkSheetPlane(GetSheetContainer());

        if (lookAtSheet) {
            LookAtSheet();
        }
    }

    /// <summary>
    /// Moves the plane only along its normal, by the signed distance to pos, so the plane ends up
    /// passing through pos while the in-plane position stays. A point 3 units in front shifts the
    /// container 3 units forward.
    /// </summary>
    private void MoveSheet2Position(Vector3 pos) {
        Plane pln = GetPlane();
        float dist = pln.GetDistanceToPoint(pos);
        if (dist != 0) {
            sheetTransform.position += dist * sheetTransform.forward;
        }

        SendPositionChanged();
    }

    public Plane GetPlane() {
        return new Plane(sheetTransform.forward, sheetTransform.position);
    }

    /// <summary>
    /// Level z has width &gt;&gt; z by height &gt;&gt; z pixels, so a 4096-pixel image gives 1024
    /// at level 2. pixels2units is the port's scene width over its pixel width at that level, and r
    /// is the port rectangle in that level's pixels. tilesOffset maps pixel r.position to the
    /// port's min corner and lifts the level by z * zoomsDelta. Each level also gets its own mask
    /// material.
    /// </summary>
    private SheetParams GetSheetParams(int zoom) {
        Vector2 min, max;
        SheetsHelper.GetSheetMinMax(sheetPort, out min, out max);

        Vector2 sheetPortPixels = new Vector2(tiledImageDescriptor.width >> zoom, tiledImageDescriptor.height >> zoom);
        Vector2 size = max - min;
        Vector2 sheetSize = new Vector2(sheetPortPixels.x * portRect.width, sheetPortPixels.y * portRect.height);
        float pixels2units = size.x / sheetSize.x;
        Rect r = new Rect(portRect.x * sheetPortPixels.x, portRect.y * sheetPortPixels.y, portRect.width * sheetPortPixels.x, portRect.height * sheetPortPixels.y);

        Vector3 tilesOffset = (Vector3)(-r.position * pixels2units + min) +
            new Vector3(0, 0, zoom * zoomsDelta);

        //create mask material
        Material maskMat = new Material(Shader.Find("Custom/Mask"));

        SheetParams ret = new SheetParams() {
            pixels2units = pixels2units,
            portRectPixels = r,
            tilesOffset = tilesOffset,
            zoom = zoom,
            maskMaterial = maskMat,
            realSheetSizePixels = sheetPortPixels
        };

        return ret;
    }

    /// <summary>
    /// Clips the tile's pixel square to the port rectangle and returns null when nothing is left.
    /// When the port edge cuts the tile on the left or bottom, offset skips the cut part so that
    /// the quad and its uv start at the port edge. The uv also skips borderSize pixels of padding:
    /// a full 256-pixel tile with fullSize 260 samples 256/260 starting at 2/260.
    /// </summary>
    private GameObject CreateTile(int h, int w, int zoom) {
        SheetParams prms = zoom2sheetParams[zoom];
        Rect r = new Rect(w * sizeAborder, h * sizeAborder, sizeAborder, sizeAborder);

        Rect newr = Intersect(r, prms.portRectPixels);
        if (newr.height > 0 && newr.width > 0 && sheet != null) {
            Vector2 offset = Vector2.zero;
            if (newr.width < sizeAborder && r.x < prms.portRectPixels.x) {
                offset.x += sizeAborder - newr.width;
            }
            if (newr.height < sizeAborder && r.y < prms.portRectPixels.y) {
                offset.y += sizeAborder - newr.height;
            }
            Rect rr = new Rect();
            rr.size = newr.size / fullSize;
            rr.position = (offset + new Vector2(border / 2, border / 2)) / fullSize;

            GameObject tile = CreateTileObj(newr.size * prms.pixels2units, rr);

            // Render queues are spaced four apart per level, and the mask draws one slot after its
            // tile.
            tile.GetComponent<Renderer>().material.renderQueue = 3010 + zoom * 4;

            // The mask is a copy of the tile quad, attached as a child at the same spot but drawn
            // with the level's mask material.
            GameObject mask = GameObject.Instantiate(tile) as GameObject;
            mask.transform.parent = tile.transform;
            mask.transform.localPosition = new Vector3(0, 0, 0);
            mask.GetComponent<Renderer>().material = zoom2sheetParams[zoom].maskMaterial;
            mask.GetComponent<Renderer>().material.renderQueue = 3011 + zoom * 4;

            tile.name = String.Format("{0}, [{1}, {2}]", zoom, w, h);
            tile.transform.parent = sheetTransform;
            // Depth uses lastTilesSign, so new tiles land on the side that UpdateTilesOrder last
            // chose.
            tile.transform.localPosition = new Vector3(prms.tilesOffset.x, prms.tilesOffset.y, lastTilesSign * prms.tilesOffset.z) +
                new Vector3((r.x + offset.x) * prms.pixels2units, (r.y + offset.y) * prms.pixels2units, 0);
            tile.transform.localRotation = Quaternion.identity;

            string tileId = tiledImageDescriptor.mip[zoom].row[h].tileId[w];
            // The texture loads asynchronously; until it arrives, the tile renders with a white
            // colour and no texture.
            StartCoroutine(UseImage(tile, tileId, sheet.guid));

            return tile;
        }
        else {
            return null;
        }
    }

    /// <summary>
    /// Clamps rect to borders. With no overlap, the result has zero or negative width or height,
    /// which CreateTile treats as empty.
    /// </summary>
    public static Rect Intersect(Rect rect, Rect borders) {
        return new Rect(rect) {
            max = new Vector2(Mathf.Min(rect.max.x, borders.max.x), Mathf.Min(rect.max.y, borders.max.y)),
            min = new Vector2(Mathf.Max(rect.min.x, borders.min.x), Mathf.Max(rect.min.y, borders.min.y))
        };
    }

    /// <summary>
    /// If the tile was destroyed before its texture arrived, Unity's null check on the destroyed
    /// object is true. The texture is then evicted from the cache instead of applied.
    /// </summary>
    private IEnumerator UseImage(GameObject tile, String tileID, String sheetGuid) {
        Action<Texture> onLoaded = (Texture tex) => {
            if (tile == null) {
                Singleton<TilesTextureCache>.Instance.RemoveTileTextureFromCache(tileID);
                return;
            }
            Material mat = tile.GetComponent<MeshRenderer>().material;
            if (mat != null) {
                mat.mainTexture = tex;
            }
        };

        yield return StartCoroutine(Singleton<TilesTextureCache>.Instance.GetTexture(tiledImageDescriptor, sheetGuid, tileID, onLoaded));
    }

    /// <summary>
    /// Runtime-created meshes and materials are not freed with their GameObject, so they are
    /// destroyed here along with it, including those of the mask child.
    /// </summary>
    private void DestroyTile(GameObject tile) {
        foreach (var r in tile.GetComponentsInChildren<Renderer>(true)) {
            if (r.sharedMaterial != null) {
                Destroy(r.sharedMaterial);
            }
        }
        MeshFilter mf = tile.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) {
            Destroy(mf.sharedMesh);
        }
        Destroy(tile);
    }

    private GameObject CreateTileObj(Vector2 size, Rect uv) {
        GameObject go = new GameObject("tile");

        MeshFilter meshf = go.AddComponent<MeshFilter>();
        meshf.mesh = CreatePlane(size, uv);

        MeshRenderer meshr = go.AddComponent<MeshRenderer>();
        meshr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        meshr.receiveShadows = false;
        meshr.material.shader = Shader.Find("Custom/SheetShader");
        Color col = Color.white;
        meshr.material.color = col;

        return go;
    }

    /// <summary>
    /// Vertices run from the local origin to size, so a tile's position is its bottom-left corner.
    /// The twelve indices list both triangles in both windings, which makes the quad visible from
    /// either side.
    /// </summary>
    public static Mesh CreatePlane(Vector2 size, Rect uv) {
        var mesh = new Mesh();
        mesh.vertices = new Vector3[] {
            new Vector3(0,      0,      0),
            new Vector3(size.x, 0,      0),
            new Vector3(size.x, size.y, 0),
            new Vector3(0,      size.y, 0)
        };
        mesh.uv = new Vector2[] {
            new Vector2(uv.x,          uv.y),
            new Vector2(uv.x + uv.width,         uv.y),
            new Vector2(uv.x + uv.width,        uv.y + uv.height),
            new Vector2(uv.x,          uv.y + uv.height)
        };
        mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3, 3, 2, 0, 2, 1, 0 };
        mesh.RecalculateNormals();
        return mesh;
    }
}
