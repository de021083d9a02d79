/*
 * Exports a tiled sheet image into one PNG or JPG file. ExportSheet starts a coroutine over
 * ExportSheetAsEnumerator. The two-argument overload takes the descriptor from the child tiles
 * controller, and ExportTiledSheetAsEnumerator loads one from the project. Both hand it to the
 * three-argument overload, which picks a mip level no larger than 4096 pixels and requests the
 * tiles one by one. Each tile callback, ImagePostLoaded, copies pixels into one shared texture,
 * and FinishExportIfComplete writes the file once every tile is counted. The fields currentState,
 * streamCount and finishedTiles are shared by all of these, so only one export runs at a time.
 * MySheetTiles wraps a sheet whose body is of the Tiles type.
 */
using amazon.lib;
using aux;
using System.IO;
using UnityEngine;
using System.Collections.Generic;

public class SheetExporter : MonoBehaviour {

    /// <summary>
    /// Limits how many tile requests may be pending; with 1, each tile is requested only after the
    /// previous callback has decremented streamCount.
    /// </summary>
    private const int maxIntStreamCount = 1;

    enum state
    {
        idle,
        exporting
    }
    [SerializeField]
    public bool EnableLogging;

    TilesControllerImpl tilesControllerImpl;
    /// <summary>
    /// Incremented before each tile request and decremented when its callback ends, whether it
    /// succeeds, skips the tile or throws.
    /// </summary>
    int streamCount;
    /// <summary>
    /// Counts tiles handled across callbacks; reset to 0 when the file is written, on Cancel and
    /// when a tile callback throws.
    /// </summary>
    int finishedTiles;
    state currentState;

    void Start()
    {
        tilesControllerImpl = this.GetComponentInChildren<TilesControllerImpl>();
        currentState = state.idle;
    }

    public void ExportSheet(string path, bool isPng)
    {
        StartCoroutine(ExportSheetAsEnumerator(path, isPng));
    }

    public IEnumerator<float> ExportSheetAsEnumerator(string path, bool isPng)
    {
        var imageDescriptor = tilesControllerImpl.GetImageDescriptor();
        if (imageDescriptor == null)
        {
            Debug.Log(" imageDescriptor is null ");
            yield break;
        }
        // Runs on the singleton instance, so that instance's idle/exporting gate decides when the
        // export starts.
        var enumer = Singleton<SheetExporter>.Instance.ExportSheetAsEnumerator(path, imageDescriptor, isPng);
        while (enumer.MoveNext())
        {
            yield return enumer.Current;
        }
    }

    public IEnumerator<float> ExportTiledSheetAsEnumerator(string path, vib.Project.Sheet sheetDoc, bool isPng)
    {
        if (sheetDoc.BodyType == vib.Project.Sheet.BodyTypeEnum.Tiles)
        {
            bool sheetLoaded = false;
            vim.TiledImage tiledImageDescriptor = null;
            // The flag lets the loop below yield once per frame until the content request calls
            // back.
            System.Action<ResultInfo, string> onSheetLoaded = (ResultInfo result, string sheetName) =>
            {
                sheetLoaded = true;
                tiledImageDescriptor = vim.MiscFilesAPI.Instance.OpenTiledImage(sheetName);
            };
            RevisionControl.Prj4_RequestContent(sheetDoc.Body, vib.Project.ContentSubtype.tx, onSheetLoaded, null);
            while (!sheetLoaded)
            {
                yield return 0;
            }

            // No descriptor means the export ends without writing any file.
            if(tiledImageDescriptor == null)
            {
                yield break;
            }
            var enumer = ExportSheetAsEnumerator(path, tiledImageDescriptor, isPng);
            while (enumer.MoveNext())
            {
                yield return enumer.Current;
            }
            // The tiled image is closed only after every tile has been requested and every
            // callback has returned.
            if (tiledImageDescriptor != null)
            {
                tiledImageDescriptor.Close();
                tiledImageDescriptor = null;
            }
        }
        else if(sheetDoc.BodyType == vib.Project.Sheet.BodyTypeEnum.Pages)
        {
            yield break;
        }
    }

    public IEnumerator<float> ExportSheetAsEnumerator(string path, vim.TiledImage tiledImage, bool isPng)
    {
        // A second export waits here until the running one finishes or is cancelled.
        while (currentState != state.idle)
        {
            yield return 0;
        }
        currentState = state.exporting;

        float exportingProgress = 0.0f;
        if (tilesControllerImpl == null)
        {
            Debug.Log(" tilesControllerImpl is null ");
            currentState = state.idle;
            yield break;
        }

        // Tiles overlap by borderSize on each side, so each tile adds tileSize minus two borders,
        // plus one border at each outer edge; e.g. tileSize 256, border 2, 10 columns gives 10 *
        // 256 + 4 = 2564 pixels.
        int zoom = 0;
        int columnsCount = tiledImage.mip[zoom].row[0].tileId.Count;
        int rowsCount = tiledImage.mip[zoom].row.Count;
        int tileSize = tiledImage.tileSize + tiledImage.borderSize * 2;
        int width = columnsCount * (tileSize - 2 * tiledImage.borderSize) + 2 * tiledImage.borderSize;
        int height = rowsCount * (tileSize - 2 * tiledImage.borderSize) + 2 * tiledImage.borderSize;

        // Walks coarser mip levels starting at 1 until both sides fit in 4096; if none fits, the
        // state returns to idle and nothing is written.
        if (width > 4096 || height > 4096)
        {
            zoom = 1;
            while (zoom < tiledImage.mip.Count)
            {
                columnsCount = tiledImage.mip[zoom].row[0].tileId.Count;
                rowsCount = tiledImage.mip[zoom].row.Count;
                width = columnsCount * (tileSize - 2 * tiledImage.borderSize) + 2 * tiledImage.borderSize;
                height = rowsCount * (tileSize - 2 * tiledImage.borderSize) + 2 * tiledImage.borderSize;
                if (width <= 4096 && height <= 4096)
                {
                    break;
                }
                zoom++;
            }

            if (width > 4096 || height > 4096)
            {
                Debug.LogWarning(string.Format("Can not export sheet, because it is too big. width: {0} height: {1} ", width, height));
                currentState = state.idle;
                yield break;
            }
        }

        if (EnableLogging)
        {
            Debug.Log(string.Format("Prepare to export sheet width: {0} height: {1}", width, height));
        }


        // Holds all tiles until FinishExportIfComplete encodes and destroys it.
        Texture2D textureForExport = new Texture2D(width, height);

        int tileCount = rowsCount * columnsCount;
        // Progress grows as tiles are requested, not as they finish, so the last yields come from
        // the wait loop at the end.
        float progressStep = 1.0f / tileCount;

        if (EnableLogging)
        {
            Debug.Log(string.Format(" Total to export {0} tiles {1} rows {2} columns", tileCount, rowsCount, columnsCount));
        }
        int numTasks = 0;
        for (int i = 0; i < rowsCount; i++)
        {
            if (EnableLogging)
            {
                Debug.Log("Exporting row " + i);
            }
            for (int j = 0; j < columnsCount; j++)
            {
                // could be cancelled
                if (currentState != state.exporting)
                {
                    break;
                }
                //wait until loading available
                while (streamCount >= maxIntStreamCount)
                {
                    yield return exportingProgress;
                }
                streamCount++;
                string tileID = tiledImage.mip[zoom].row[i].tileId[j];
                // Copies of the loop counters, so the callback captures this tile's own row and
                // column.
                int j1 = j;
                int i1 = i;

                //call server
                System.Action<Stream> requestSheetTileCallback = (Stream stream) =>
                {
                    try
                    {
                        ImagePostLoaded(stream, textureForExport, i1, j1, tiledImage.borderSize, path, tileCount, isPng, tileSize);
                    }
                    catch
                    {
                        finishedTiles = 0;
                        streamCount--;
                        currentState = state.idle;
                    }
                    // Runs on success and on failure alike, so the wait loop at the end can
                    // finish.
                    numTasks--;
                };
                numTasks++;
                RevisionControl.RequestSheetTile(tiledImage, tileID, requestSheetTileCallback);

                exportingProgress += progressStep;
            }
        }

        // Waits for all callbacks; the file is written by whichever callback completes the last
        // tile.
        while(numTasks > 0)
        {
            yield return exportingProgress;
        }
    }

    private void ImagePostLoaded(Stream stream, Texture2D textureForExport, int row, int column, int border, string path, int tileCount, bool isPng, int tileSize)
    {
        using (stream)
        {
            // Null or non-seekable streams still count as finished tiles, so the export completes
            // without that tile's pixels.
            if (stream == null)
            {
                Debug.Log(" null stream ");
                finishedTiles++;
                FinishExportIfComplete(textureForExport, path, tileCount, isPng);
                streamCount--;
                return;
            }
            if (!stream.CanSeek)
            {
                Debug.Log(" !stream.CanSeek stream ");
                finishedTiles++;
                FinishExportIfComplete(textureForExport, path, tileCount, isPng);
                streamCount--;
                return;
            }
            stream.Position = 0;

            // Copies the stream in 16 KB chunks, because LoadImage takes a byte array.
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }


                // LoadImage resizes this 4x4 texture to the decoded tile's size.
                var tempTexture = new Texture2D(4, 4, TextureFormat.RGB24, false);
                tempTexture.LoadImage(ms.ToArray());
                tempTexture.filterMode = FilterMode.Bilinear;
                tempTexture.wrapMode = TextureWrapMode.Clamp;
                tempTexture.Apply(false, false);
                Color[] colors = tempTexture.GetPixels(0, 0, tileSize, tileSize);

                // Tiles step by tileSize minus two borders, so each tile's border is written over
                // by its neighbour's; e.g. column 3 with tileSize 260 and border 2 gives x1 = 768.
                // Unity counts y from the bottom, so row 0 lands at the bottom.
                int x1 = column * (tileSize - 2 * border);

                int y1 = row * (tileSize - 2 * border);

                textureForExport.SetPixels(x1, y1, tileSize, tileSize, colors);
                DisposeTexture(tempTexture);

                finishedTiles++;
                // Logs progress after every 10th tile.
                if (finishedTiles % 10 == 0)
                {
                    Debug.Log("Exported tiles count: " + finishedTiles);
                }
                FinishExportIfComplete(textureForExport, path, tileCount, isPng);
            }
            streamCount--;
        }
    }

    /// <summary>
    /// Tile callbacks that are already pending still run after this call.
    /// </summary>
    public void Cancel()
    {
        currentState = state.idle;
        finishedTiles = 0;
    }

    private void FinishExportIfComplete(Texture2D textureForExport, string path, int tileCount, bool isPng)
    {
        // Runs only when the last tile is counted: applies, encodes, writes the file, resets the
        // counters and frees the texture.
        if (finishedTiles >= tileCount)
        {
            textureForExport.Apply();
            byte[] pngExport = isPng ? textureForExport.EncodeToPNG() : textureForExport.EncodeToJPG();

            File.WriteAllBytes(path, pngExport);
            Debug.Log(string.Format("Took screenshot to: {0}", path));
            finishedTiles = 0;
            currentState = state.idle;
            DisposeTexture(textureForExport);
        }
    }

    void DisposeTexture(Texture2D texture)
    {
        UnityEngine.Object.Destroy(texture);
    }
}


public class MySheetTiles
{
    private vib.Project.SheetTilesContent _tilesContent;

    /// <summary>
    /// For a body that is not Tiles, the constructor logs an error and leaves sheetDoc null;
    /// TryCreate checks the type before calling it.
    /// </summary>
    public MySheetTiles(vib.Project.Sheet sheetDoc)
    {
        if (sheetDoc.BodyType == vib.Project.Sheet.BodyTypeEnum.Tiles)
        {
            this.sheetDoc = sheetDoc;
        }
        else
        {
            UnityEngine.Debug.LogError("check BodyType");
        }
    }

    public vib.Project.Sheet sheetDoc { get; private set; }

    public string UUID
    {
        get { return sheetDoc.UUID; }
    }

    public vim.SSheet sheet
    {
        get { return sheetDoc.sheet; }
    }

    /// <summary>
    /// Casts once and caches the result; if the body is not SheetTilesContent it stays null, and
    /// the cast is tried again on the next read.
    /// </summary>
    public vib.Project.SheetTilesContent Body
    {
        get
        {
            if (_tilesContent == null)
            {
                _tilesContent = sheetDoc.Body as vib.Project.SheetTilesContent;
            }
            return _tilesContent;
        }
    }

    /// <summary>
    /// Returns false with a null result for a null sheet or one whose body is not Tiles.
    /// </summary>
    public static bool TryCreate(vib.Project.Sheet sheetDoc, out MySheetTiles sheetTiles)
    {
        sheetTiles = null;
        if (sheetDoc != null && sheetDoc.BodyType == vib.Project.Sheet.BodyTypeEnum.Tiles)
        {
            sheetTiles = new MySheetTiles(sheetDoc);
        }

        return sheetTiles != null;
    }
}
