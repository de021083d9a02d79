/*
 * Shows one tiled, mip-mapped sheet as a container that can be panned and zoomed. Opening a sheet
 * picks a mip level, sizes the container to that level's tile grid, has the tile provider build
 * the tiles, and then pans to a start position. Mip index 0 is the full size, and each higher
 * index halves width and height through >>. Every pan goes through MoveTiles, which clamps and
 * applies the position, and is committed by EndMovingTiles, which stores it and has the provider
 * refresh its tiles, so callers pair the two. Zooming scales the container between minScale and
 * maxScale; at a bound it swaps to the neighbouring mip at scale 1 and pans so the zoom point
 * stays under the pointer, with the `zooming` flag keeping zoom coroutines from overlapping.
 */
using UnityEngine;

public class TilesControllerImpl : iGUI.iGUICustomContainer
{
    public iGUI.iGUIContainer SheetBorderContainer;

    private TileProviderImpl tileProvider;
    /// <summary>
    /// Current index into tiledImageDescriptor.mip; 0 is the largest image, and higher values
    /// select smaller levels.
    /// </summary>
    private int zoom;
    /// <summary>
    /// Scale bounds: reaching either one in ZoomOnEnum switches to the next mip and resets scale to
    /// 1; ClearTiles restores these values.
    /// </summary>
    private float maxScale = 2f;
    private float minScale = 0.5f;

    public System.Action OnPositionChanged;

    private vim.TiledImage tiledImageDescriptor;
    /// <summary>
    /// Pan offset of the container in unscaled units; MoveTiles divides screen deltas by the scale
    /// before adding them here.
    /// </summary>
    private Vector2 currentPosition;
    private Vector2 customScaleCenter;
    /// <summary>
    /// Screen-sized rect rebuilt in Start and on every ResolutionChange; ViewSize is its width.
    /// </summary>
    private Rect absRect;

    private float currentWidth;
    private float currenHeight;
    private bool zooming = false;
    
    private string sheetGuid;

    private TiledImageCoordinateHelper coordinateHelper;

    private bool IsMoving = false;
    /// <summary>
    /// Incremented by each MoveTilesWithAnimation call, so an older animation can tell that it has
    /// been superseded.
    /// </summary>
    private int moveId = 0;
    
    public int Zoom { get { return zoom; } }
    /// <summary>
    /// Scale is always set uniformly in this class, so the x component stands for both axes.
    /// </summary>
    public float Scale { get { return scale.x; } }

    static float halfScreenWidth
    {
        get { return aux.UnityHelpers.ScreenWidth/2f; }
    }

    static float halfScreenHeight
    {
        get { return aux.UnityHelpers.ScreenHeight/2f; }
    }

    float ViewSize
    {
        get
        {
            return absRect.width;
        }
    }

    void Awake()
    {
        Events.Subscribe<ResolutionChange>(OnResolutionChange);
        tileProvider = GetComponent<TileProviderImpl>();
        zoom = 0;
        // Starting pan offset, just outside the small band near zero that MoveTiles and
        // MoveTilesWithAnimation push positions out of.
        currentPosition = Vector2.one*2;
    }

    void Start()
    {
        absRect = new Rect(0, 0, aux.UnityHelpers.ScreenWidth, aux.UnityHelpers.ScreenHeight);
    }

    private void OnResolutionChange(ResolutionChange eventobject)
    {
        absRect = new Rect(0, 0, aux.UnityHelpers.ScreenWidth, aux.UnityHelpers.ScreenHeight);
    }

    public void Close()
    {
        // The container is disabled before ClearTiles closes the descriptor and clears the
        // provider's tiles.
        setEnabled(false);
        ClearTiles();
    }

    public TiledImageCoordinateHelper GetCoordinateHelper()
    {
        return coordinateHelper;
    }

    public vim.TiledImage GetImageDescriptor()
    {
        return tiledImageDescriptor;
    }

    public void OpenSheet(vim.TiledImage image, string sheetGuid)
    {
        // The last mip is the smallest image, so the sheet opens at its most zoomed-out level.
        int lastMip = image.mip.Count - 1;
        // The inner OpenSheet must run first, because GetSheetCenter reads the
        // tiledImageDescriptor and the container height that it sets.
        OpenSheet(image, lastMip, sheetGuid);
        // Top-left that puts the sheet's center on the screen center; MoveTiles takes a delta, so
        // currentPosition is subtracted on the next line.
        Vector2 destination = new Vector2(halfScreenWidth, halfScreenHeight - absRect.y) - GetSheetCenter(tiledImageDescriptor, zoom);
        Vector2 position = destination - currentPosition;
        MoveTiles(position);
        EndMovingTiles();
        // The margins depend on the final zoom and scale, so they are aligned last.
        AlignRealImageBorders();
    }

    /// <summary>
    /// sheetParams has the form GetCurrentSheetParams returns: x and y are fractions of the image
    /// at the view center, and z is the displayed width divided by the view width.
    /// </summary>
    public void OpenSheet(vim.TiledImage image, Vector3 sheetParams, string sheetGuid)
    {
        // Wanted on-screen width in pixels; for example, z = 1.2 and ViewSize = 1000 give 1200.
        float sheetParamsMaxSize = sheetParams.z * ViewSize;
        float minDelta = float.MaxValue;
        int bestIndex = image.mip.Count - 1;
        // Picks the mip whose width is nearest. With width 4096, level 2 (1024, off by 176) beats
        // level 3 (512, off by 688) and level 1 (2048, off by 848). The scan runs from the
        // smallest image to the largest with a strict <, so ties keep the smaller image.
        for (int i = image.mip.Count - 1; i >= 0; i--)
        {
            int mipImageWidth = image.width >> i;
            float delta = System.Math.Abs(mipImageWidth - sheetParamsMaxSize);
            if (delta < minDelta)
            {
                minDelta = delta;
                bestIndex = i;
            }
        }

        OpenSheet(image, bestIndex, sheetGuid);

        // Centers the stored x/y fractions at the chosen resolution, restoring the saved view.
        MoveSheet(new Vector2(sheetParams.x, sheetParams.y));
        AlignRealImageBorders();
    }

    /// <summary>
    /// sheetView is a fraction of the current mip's size on each axis; that image point is
    /// converted to screen space, and the container moves by its distance from the view center.
    /// </summary>
    public void MoveSheet(Vector2 sheetView)
    {
        int sW = tiledImageDescriptor.width >> zoom;
        int sH = tiledImageDescriptor.height >> zoom;

        Vector2 imagePositionOnScreen = coordinateHelper.ConvertImageCoordsIntoScreenCoords(
            new Vector2(sW * sheetView.x, sH * sheetView.y), false);

        Vector2 targetPosition = new Vector2(absRect.width / 2, absRect.height / 2);
        Vector2 moveDelta = targetPosition - imagePositionOnScreen;

        Vector2 pos = moveDelta;
        MoveTiles(pos);
        EndMovingTiles();
    }

    /// <summary>
    /// Returns fractions of the scaled mip image, the same form as the x and y of
    /// GetCurrentSheetParams; the border is removed before dividing.
    /// </summary>
    public Vector2 TransformScreenPositionToSheetPosition(Vector2 screenPosition)
    {
        int sW = tiledImageDescriptor.width >> Zoom;
        int sH = tiledImageDescriptor.height >> Zoom;

        Vector2 imagePositionOnScreen = coordinateHelper.ConvertImageCoordsIntoScreenCoords(screenPosition, true);

        return new Vector2((imagePositionOnScreen.x - tiledImageDescriptor.borderSize) / (sW * scale.x),
            (imagePositionOnScreen.y - tiledImageDescriptor.borderSize) / (sH * scale.y));
    }

    public Rect GetSheetRect()
    {
        // With no sheet open, the whole screen is reported.
        if (tiledImageDescriptor == null)
        {
            return new Rect(0f, 0f, aux.UnityHelpers.ScreenWidth, aux.UnityHelpers.ScreenHeight);
        }
        else
        {
            int sW = tiledImageDescriptor.width >> Zoom;
            int sH = tiledImageDescriptor.height >> Zoom;
            float scaleX = scale.x;
            // The tile grid holds whole tiles, so it can be taller than the image; the scaled
            // difference shifts the rect's top down. Example: an image 900 high in a 4×256 = 1024
            // grid at scale 1 gives 124.
            float shiftY = scaleX*(positionAndSize.height - sH);
        
            Vector2 scaleShift;
            scaleShift = new Vector2();
            // The container scales about its center, so its top-left moves out by half the size
            // growth: width 1024 at scale 2 moves 512 left.
            scaleShift.x = positionAndSize.width*(scaleX - 1)/2;
            scaleShift.y = positionAndSize.height*(scaleX - 1)/2;

            Vector2 visiblePosition = currentPosition - scaleShift + new Vector2(0f, shiftY);

            int bS = tiledImageDescriptor.borderSize;
            Vector2 bSh = new Vector2(bS, bS)*scaleX;
            return new Rect(bSh+visiblePosition, new Vector2(scaleX*sW, scaleX*sH));
        }
    }

    public float GetPointsWidth()
    {
        // Returns 1 when no sheet is open; otherwise three quarters of the current mip width.
        if (tiledImageDescriptor == null)
            return 1f;
        int sW = tiledImageDescriptor.width >> Zoom;
        return (float) sW*0.75f;
    }

    /// <summary>
    /// Needs an open sheet, because tiledImageDescriptor and coordinateHelper are used without null
    /// checks.
    /// </summary>
    public Vector3 GetCurrentSheetParams()
    {
        int sW = tiledImageDescriptor.width >> Zoom;
        int sH = tiledImageDescriptor.height >> Zoom;
        // Displayed sheet width as a fraction of the view width; the Vector3 OpenSheet overload
        // turns this z back into a mip choice.
        float sheetParamsSizeMax = sW*scale.x/ViewSize;
        Vector2 imagePositionOnScreen = coordinateHelper.ConvertImageCoordsIntoScreenCoords(
            new Vector2(aux.UnityHelpers.ScreenWidth/2, aux.UnityHelpers.ScreenHeight/2), true);

        Vector2 position = new Vector2(imagePositionOnScreen.x - tiledImageDescriptor.borderSize,
            imagePositionOnScreen.y - tiledImageDescriptor.borderSize);

        Vector2 realImageSize = new Vector2(sW*scale.x, sH*scale.y);

        // x and y are fractions of the scaled image at the screen center, so passing this Vector3
        // back to the OpenSheet overload restores the view.
        Vector3 sheetParams = new Vector3(position.x/realImageSize.x, position.y/realImageSize.y, sheetParamsSizeMax);

        return sheetParams;
    }

    private void OpenSheet(vim.TiledImage image, int zoomLevel, string sheetGuid)
    {
        // Every open starts from ClearTiles, which closes and forgets the previous sheet, so a
        // null image leaves the controller empty.
        ClearTiles();
        if (image == null)
        {
            return;
        }

        tiledImageDescriptor = image;
        this.sheetGuid = sheetGuid;

        // On the early returns below, the descriptor is already stored, but no coordinate helper
        // or tiles are built for it.
        if(tiledImageDescriptor.mip == null)
        {
            Debug.Log(string.Format("TiledImage with name: {0} has null mip list.", image.Name));
            return;
        }
        // zoomLevel must be a valid mip index, since it is used as a list index without a range
        // check.
        zoom = zoomLevel;
        if(tiledImageDescriptor.mip[zoom] == null)
        {
            Debug.Log(string.Format("TiledImage with name: {0} has null mip at zoom {1}.", image.Name, zoom));
            return;
        }
        if(tiledImageDescriptor.mip[zoom].row == null || tiledImageDescriptor.mip[zoom].row.Count == 0)
        {
            Debug.Log(string.Format("TiledImage with name: {0} has null or empty row list at mip at zoom {1}.", image.Name, zoom));
            return;
        }

        coordinateHelper = new TiledImageCoordinateHelper(tiledImageDescriptor, this);

        // The container covers the whole tile grid, which can exceed the real image width >> zoom;
        // for example, 5 tiles of 256 give 1280. AlignRealImageBorders and GetSheetRect account
        // for the difference.
        positionAndSize.width = tiledImageDescriptor.mip[zoom].row[0].tileId.Count*tiledImageDescriptor.tileSize;
        positionAndSize.height = tiledImageDescriptor.mip[zoom].row.Count*tiledImageDescriptor.tileSize;
        // Provider tiles carry a border on each side: tileSize 256 with borderSize 1 gives 258.
        tileProvider.tileSize = tiledImageDescriptor.tileSize + 2 * tiledImageDescriptor.borderSize;

        setEnabled(true);
        tileProvider.ClearTiles();
        tileProvider.GenerateTiles(transform, zoom, tiledImageDescriptor, sheetGuid);
        // Tiles are generated before RefreshTiles, so the refresh works on the new grid.
        tileProvider.RefreshTiles(coordinateHelper);
        refreshRect();
    }

    /// <summary>
    /// Picks the largest mip that fits strictly inside fitRect and centers it there.
    /// </summary>
    public void FitToScreen(Rect fitRect)
    {
        if (tiledImageDescriptor == null)
            return;

        int topMip = tiledImageDescriptor.mip.Count - 1;
        int w = tiledImageDescriptor.width >> topMip;
        int h = tiledImageDescriptor.height >> topMip;
        int bestindex = topMip;
        // Scans from the second-smallest level toward the largest and stops at the first that does
        // not fit; the smallest level is kept even if it does not fit. Example: 4000×3000 with
        // five levels in 1200×900: level 3 (500×375) and level 2 (1000×750) fit, level 1
        // (2000×1500) does not, so level 2 is used.
        for (int i = tiledImageDescriptor.mip.Count - 2; i >= 0; i--)
        {
            int mw = tiledImageDescriptor.width >> i;
            int mh = tiledImageDescriptor.height >> i;

            if (mw < fitRect.width && mh < fitRect.height)
            {
                w = mw;
                h = mh;
                bestindex = i;
            }
            else
            {
                break;
            }
        }

        // InstantZoom realigns SheetBorderContainer, so the margin.top read below already matches
        // the new level.
        InstantZoom(bestindex);
        // Top-left that puts a w×h image at the center of fitRect.
        Vector2 recenter = fitRect.center - new Vector2(w, h) / 2f;
        // Requires SheetBorderContainer to be assigned. Its top margin is the grid height beyond
        // the image, and subtracting it centers the image rather than the grid.
        recenter.y -= SheetBorderContainer.margin.top;

        MoveTiles(recenter - currentPosition);
        EndMovingTiles();
    }

    void AlignRealImageBorders()
    {
        if (SheetBorderContainer == null)
            return;
        // Sets the margins so the border frame matches the real image inside the larger tile grid.
        // Example: grid 1024 and image 900 at scale 1 give top 124, while at scale 2 a
        // scaleShift.y of 450 gives -326. The values are truncated to int.
        int realImageWidth = tiledImageDescriptor.width >> Zoom;
        int realImageHeight = tiledImageDescriptor.height >> Zoom;

        Vector2 scaleShift;
        scaleShift = new Vector2();
        scaleShift.x = realImageWidth*(scale.x - 1)/2;
        scaleShift.y = realImageHeight*(scale.y - 1)/2;

        float top = positionAndSize.height - realImageHeight - scaleShift.y;
        float right = positionAndSize.width - realImageWidth - scaleShift.x;
        SheetBorderContainer.margin.top = (int) top;
        SheetBorderContainer.margin.right = (int) right;
    }

    Vector2 GetSheetCenter(vim.TiledImage tiledImage, int imageZoom)
    {
        // The vertical offset uses the open descriptor and the current zoom regardless of the
        // arguments, so OpenSheet must have set them.
        float yShift = positionAndSize.height - (tiledImageDescriptor.height >> zoom);
        int width = tiledImage.width >> imageZoom;
        int height = tiledImage.height >> imageZoom;
        // One border per tile side is removed for each column and row: width 1024 with 4 columns
        // and borderSize 1 becomes 1016.
        width -= 2 * tiledImage.borderSize * tiledImage.mip[imageZoom].row[0].tileId.Count;
        height -= 2 * tiledImage.borderSize * tiledImage.mip[imageZoom].row.Count;

        return new Vector2
        {
            x = 0.5f*width,
            y = 0.5f*height + yShift
        };
    }

    public void MoveTiles(Vector2 moveDelta)
    {
        if (tiledImageDescriptor == null)
            return;
        // moveDelta is in screen pixels, and dividing by the scale turns it into unscaled
        // container units: 100 px at scale 2 moves 50.
        Vector2 newPosition = currentPosition + moveDelta / scale.x;
        Vector2 delta = coordinateHelper.GetScaledPosition(newPosition);
        Vector2 realImageWH = coordinateHelper.GetRealImageWidthHeight();

        // An axis is frozen only when it is already more than half a screen beyond an edge and is
        // moving further out, so moving back is always allowed.
        if (tiledImageDescriptor != null)
        {
            if (delta.x > halfScreenWidth && moveDelta.x > 0)
            {
                newPosition.x = currentPosition.x;
            }
            else if (delta.x < -realImageWH.x - halfScreenWidth && moveDelta.x < 0)
            {
                newPosition.x = currentPosition.x;
            }

            if (delta.y > halfScreenHeight && moveDelta.y > 0)
            {
                newPosition.y = currentPosition.y;
            }
            else if (delta.y < -realImageWH.y - halfScreenHeight && moveDelta.y < 0)
            {
                newPosition.y = currentPosition.y;
            }
        }

        // Positions in (0, 2] are pushed up by 2 on one axis only: x is checked first, and y only
        // when x is outside that range.
        if(newPosition.x > 0 && newPosition.x <= 2)
        {
            newPosition.x += 2;
        }
        else if (newPosition.y > 0 && newPosition.y <= 2)
        {
            newPosition.y += 2;
        }
        // Only the display position changes here; tiles are refreshed by EndMovingTiles.
        updatePosition(newPosition);

        currentPosition = newPosition;
        if (OnPositionChanged != null)
            OnPositionChanged();
    }

    public System.Collections.IEnumerator MoveTilesWithAnimation(Vector2 sheetView)
    {
        // A newer call bumps moveId; the loop below then stops the older run, and only the latest
        // run calls EndMovingTiles.
        int myMoveId = ++moveId;
        if(IsMoving)
        {
            // Clearing IsMoving also stops a running animation, and waiting one frame lets that
            // animation see it.
            IsMoving = false;
            yield return new WaitForEndOfFrame();
        }
        

        if (tiledImageDescriptor == null)
        {
            yield break;
        }

        if (coordinateHelper == null)
        {
            yield break;
        }

        IsMoving = true;

        int sW = tiledImageDescriptor.width >> zoom;
        int sH = tiledImageDescriptor.height >> zoom;

        Vector2 imagePositionOnScreen = coordinateHelper.ConvertImageCoordsIntoScreenCoords(
            new Vector2(sW * sheetView.x * scale.x, sH * sheetView.y * scale.y), false);

        Vector2 targetPosition = new Vector2(absRect.width / 2, absRect.height / 2);
        Vector2 moveDelta = targetPosition - imagePositionOnScreen;

        if (tiledImageDescriptor == null)
        {
            yield break;
        }


        Vector2 initPosition = currentPosition;
        Vector2 target = currentPosition + moveDelta;
        // Targets in [-2, 2] on one axis go to ±3; Mathf.Sign returns 1 for 0, so 0 becomes 3.
        if (target.x >= -2 && target.x <= 2)
        {
            target.x = 3*Mathf.Sign(target.x);
        }
        else if (target.y >= -2 && target.y <= 2)
        {
            target.y = 3*Mathf.Sign(target.y);
        }
        float time = 0f;
        // Time accumulates Time.deltaTime, so the loop ends after roughly one second; the last
        // frame is eased at a time below 1, so it can stop short of the target.
        while (time < 1f)
        {
            if(!IsMoving || myMoveId != moveId)
            {
                break;
            }
            // Example: from 0 to 100 at time 0.5 gives 12.5.
            float x = easeInCubic(initPosition.x, target.x, time);
            float y = easeInCubic(initPosition.y, target.y, time);
            Vector2 newPosition = new Vector2(x, y);
            currentPosition = newPosition;
            updatePosition(newPosition);
            time += Time.deltaTime;
            if (OnPositionChanged != null)
            {
                OnPositionChanged();
            }
            yield return null;
        }

        // Only the latest animation commits the position and clears IsMoving.
        if (myMoveId == moveId)
        {
            EndMovingTiles();
            IsMoving = false;
        }
    }

    float easeInCubic(float start, float end, float value)
    {
        // Cubic ease-in, start + (end - start)·value³: value 0 gives start, and value 1 gives end.
        end -= start;
        return end * value * value * value + start;
    }

    public void EndMovingTiles()
    {
        if (tiledImageDescriptor == null)
            return;
        // Commits currentPosition to the container, lets the provider refresh tiles for it and
        // redraws the rect; call this after MoveTiles or after a series of them.
        positionAndSize.position = currentPosition;
        tileProvider.RefreshTiles(coordinateHelper);
        refreshRect();
    }

    public void ZoomOn(float delta, Vector2 toPosition, bool buttonZoom)
    {
        if (tiledImageDescriptor == null)
            return;
        // While a zoom is running, further requests do nothing; ZoomOnEnum clears the flag on
        // every exit.
        if (zooming)
            return;
        zooming = true;
        StartCoroutine(ZoomOnEnum(delta, toPosition, buttonZoom));
    }

    System.Collections.IEnumerator ZoomOnEnum(float delta, Vector2 toPosition, bool buttonZoom)
    {
        Vector2 prevScale = scale;
        // Position of toPosition under the old scale, taken before the scale changes.
        Vector2 positionOnImageBeforeScale = coordinateHelper.ConvertImageCoordsIntoScreenCoords(toPosition, true);

        if (!ChangeScale(delta, buttonZoom))
        {
            zooming = false;
            yield break;
        }

        bool redrawTiles = false;
        // Levels differ by a factor of two in size (width >> zoom), matching maxScale 2 and
        // minScale 0.5, so at a bound the neighbouring level at scale 1 shows the same size.
        if (scale.x >= maxScale && zoom > 0)
        {
            zoom--;
            scale = Vector2.one;
            redrawTiles = true;
        }
        else if (scale.x <= minScale && zoom < tiledImageDescriptor.mip.Count - 1)
        {
            zoom++;
            scale = Vector2.one;
            redrawTiles = true;
        }

        if (redrawTiles)
        {
            // The new level's grid sets the container size before tiles are regenerated for it.
            int columnCount = tiledImageDescriptor.mip[zoom].row[0].tileId.Count;
            int rowCount = tiledImageDescriptor.mip[zoom].row.Count;
            positionAndSize.width = columnCount*tiledImageDescriptor.tileSize;
            positionAndSize.height = rowCount*tiledImageDescriptor.tileSize;
            tileProvider.ClearTiles();
            tileProvider.GenerateTiles(transform, zoom, tiledImageDescriptor, sheetGuid);

            AlignRealImageBorders();
        }

        Vector2 positionOnScaledImage = coordinateHelper.ConvertImageCoordsIntoScreenCoords(toPosition, true);
        // Where the point would be if it scaled with the image; the difference from where it
        // actually is gets panned away below.
        Vector2 positionThatShouldBe = positionOnImageBeforeScale*(scale.x/prevScale.x);
        if (redrawTiles)
        {
            // After a level switch the scale is 1, so the ratio uses the bound that was reached:
            // maxScale when zooming in, minScale when zooming out.
            if (prevScale.x > 1)
            {
                positionThatShouldBe = positionOnImageBeforeScale*(maxScale/prevScale.x);
            }
            else
            {
                positionThatShouldBe = positionOnImageBeforeScale * (minScale / prevScale.x);
            }
        }

        // Multiplied back to screen pixels, because MoveTiles divides by the scale.
        MoveTiles((positionOnScaledImage - positionThatShouldBe) * scale.x);
        // EndMovingTiles also refreshes the tiles that GenerateTiles just built.
        EndMovingTiles();
        zooming = false;
    }

    public void StandAloneZoomOn(float delta, Vector2 toPosition)
    {
        if (zooming)
            return;
       
        StartCoroutine(StandAloneZoomOnEnum(delta, toPosition));
    }

    System.Collections.IEnumerator StandAloneZoomOnEnum(float delta, Vector2 toPosition)
    {
        // Every call steps at most one mip level in the direction of delta's sign; the size of
        // delta is not used.
        zooming = true;

        if (tiledImageDescriptor == null)
        {
            yield break;
        }

        scaledCenter = toPosition;

        // Shifted by the view rect's top before conversion.
        toPosition.y -= absRect.y;

        Vector2 positionOnImageBeforeScale = coordinateHelper.ConvertScreenCoordsIntoImageCoords(toPosition);

        // There is no coarser level to zoom out to here, and below no finer level to zoom in to,
        // so nothing happens.
        if (zoom == tiledImageDescriptor.mip.Count - 1 && delta < 0)
        {
            zooming = false;
            yield break;
        }

        if (zoom == 0 && delta > 0)
        {
            zooming = false;
            yield break;
        }

        StartCoroutine(StandAloneChangeScale(delta));

        if (delta > 0)
        {
            if (zoom > 0)
            {
                zoom--;
            }
        }
        else if (delta < 0)
        {
            if (zoom < tiledImageDescriptor.mip.Count - 1)
            {
                zoom++;
            }
        }

        // Scale returns to 1, because the level change alone makes the image twice or half as
        // large.
        setScale(Vector2.one);

        int columnCount = tiledImageDescriptor.mip[zoom].row[0].tileId.Count;
        int rowCount = tiledImageDescriptor.mip[zoom].row.Count;
        positionAndSize.width = columnCount * tiledImageDescriptor.tileSize;
        positionAndSize.height = rowCount * tiledImageDescriptor.tileSize;
        tileProvider.ClearTiles();
        tileProvider.GenerateTiles(transform, zoom, tiledImageDescriptor, sheetGuid);

        Vector2 positionOnScaledImage = coordinateHelper.ConvertScreenCoordsIntoImageCoords(toPosition);
        AlignRealImageBorders();
        Vector2 positionThatShouldBe;

        // Zooming in doubles the image (maxScale 2) and zooming out halves it (minScale 0.5), so
        // the point's old position is scaled by that factor.
        positionThatShouldBe = positionOnImageBeforeScale * (delta > 0 ? maxScale : minScale);

        // Scale is 1 here, so the difference is already the screen delta.
        MoveTiles(positionOnScaledImage - positionThatShouldBe);
        EndMovingTiles();

        zooming = false;
    }

    void InstantZoom(int mip)
    {
        // Jumps straight to a level, clamped to the valid range, at scale 1. Tiles are regenerated
        // but not refreshed, so callers follow with MoveTiles and EndMovingTiles, as FitToScreen
        // does.
        if (tiledImageDescriptor == null)
            return;

        setScale(Vector2.one);
        zoom = mip;

        zoom = Mathf.Clamp(zoom, 0, tiledImageDescriptor.mip.Count - 1);

        int columnCount = tiledImageDescriptor.mip[zoom].row[0].tileId.Count;
        int rowCount = tiledImageDescriptor.mip[zoom].row.Count;
        positionAndSize.width = columnCount * tiledImageDescriptor.tileSize;
        positionAndSize.height = rowCount * tiledImageDescriptor.tileSize;
        tileProvider.ClearTiles();
        tileProvider.GenerateTiles(transform, zoom, tiledImageDescriptor, sheetGuid);

        AlignRealImageBorders();
    }

    System.Collections.IEnumerator StandAloneChangeScale(float delta)
    {
        yield break;
    }

    void ClearTiles()
    {
        // Restores the scale bounds; if a sheet is open, it closes the descriptor and resets zoom
        // and scale. Clearing zooming also releases a zoom lock left set.
        maxScale = 2f;
        minScale = 0.5f;
        if (tiledImageDescriptor != null)
        {
            tiledImageDescriptor.Close();
            tiledImageDescriptor = null;
            zoom = 0;
            scale = Vector2.one;
            MoveTiles(scale.x * (Vector2.zero - currentPosition));
            EndMovingTiles();
        }
        tileProvider.ClearTiles();
        zooming = false;
    }

    // returns true if scale was changed
    bool ChangeScale(float delta, bool buttonZoom)
    {
        // Adds delta and clamps to [minScale, maxScale]: scale 1.8 with delta 0.5 gives 2.3,
        // clamped to 2.
        Vector2 maxScales = scale + Vector2.one*delta;
        if (maxScales.x >= maxScale)
        {
            maxScales = Vector2.one*maxScale;
        }
        else if (maxScales.x <= minScale)
        {
            maxScales = Vector2.one*minScale;
        }

        // The smallest level has nothing coarser to switch to, so scale cannot go below 1 there:
        // scale 1 with delta -0.3 stays 1, and false is returned.
        if (zoom == tiledImageDescriptor.mip.Count - 1 && maxScales.x <= 1)
        {
            maxScales = Vector2.one;
        }

        bool scaleWasChanged = Mathf.Abs(scale.x - maxScales.x) > Mathf.Epsilon;
        if (scaleWasChanged)
        {
            // Button zooms animate to the new scale over 0.1; other zooms set it at once.
            if (buttonZoom)
            {
                scaleTo(maxScales, 0.1f);
            }
            else
            {
                setScale(maxScales);
            }
        }

        return scaleWasChanged;
    }
}
