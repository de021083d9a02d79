/*
 * Stands in for one cell of the tile grid and holds a real tile object only while the cell is near
 * the screen. Init and SetTexture supply the grid position and the image, and must be called
 * before Refresh. Refresh spawns a TileImpl under the parent when the cell comes into range. When
 * the cell leaves, it releases its texture from TilesTextureCache and recycles the object.
 */
using aux;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class VirtualTile
{
    GameObject tilePrefab;

    TiledImage tiledImageDescriptor;
    string tiledImageName;

    public bool visible;

    Transform parent;

    GameObject controlledTile;
    TileImpl controlledTileImpl;

    int tileSize;
    private int zoom;

    public int Row { get; set; }
    public int Column { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public string SheetGuid {get; set;}

    Vector2 Position
    {
        get { return new Vector2(X, Y); }
    }

    public int Zoom
    {
        get { return zoom; }
    }

    public void Init(int tileSize, int zoom, int row, int column, string sheetGuid)
    {
        this.tileSize = tileSize;
        this.zoom = zoom;
        Row = row;
        Column = column;
        SheetGuid = sheetGuid;
    }

    public void SetTexture(TiledImage tiledImageDescriptor, string tiledImageName, GameObject tilePrefab, Transform parent)
    {
        this.tiledImageDescriptor = tiledImageDescriptor;
        this.tiledImageName = tiledImageName;
        this.tilePrefab = tilePrefab;
        this.parent = parent;
    }

    public void Refresh(TiledImageCoordinateHelper coordinateHelper)
    {
        bool shouldBeVisible = false;
        Vector2 position = coordinateHelper.GetTilePosition(Row, Column);
        // Keeps a margin around the screen: with tileSize 258 on a 1920-wide screen, x from -516
        // to 2178 counts as visible.
        if (position.x >= -tileSize*2 && position.x <= Screen.width + tileSize && position.y >= -tileSize*2 && position.y <= Screen.height + tileSize)
            shouldBeVisible = true;
        // Work happens only when visibility changes, so repeated refreshes of a still view spawn
        // nothing.
        if (visible != shouldBeVisible)
        {
            if (shouldBeVisible)
            {
                controlledTile = tilePrefab.Spawn(parent);
                controlledTileImpl = controlledTile.GetComponent<TileImpl>();
                controlledTileImpl.Init(tileSize, tileSize, zoom, Row, Column);
                controlledTileImpl.X = X;
                controlledTileImpl.Y = Y;
                controlledTileImpl.Row = Row;
                controlledTileImpl.Column = Column;

                controlledTileImpl.SetTexture(tiledImageDescriptor, tiledImageName);
                controlledTileImpl.Show(SheetGuid);

            }
            else
            {
                // Runs before visible is cleared, because UnloadTextureIfVisble releases only
                // while visible is true.
                UnloadTextureIfVisble();
                if (controlledTile != null)
                    controlledTile.Recycle();
                controlledTile = null;
                controlledTileImpl = null;
            }
            visible = shouldBeVisible;
        }
    }

    public void UnloadTextureIfVisble()
    {
        if (tiledImageDescriptor != null && visible)
        {
            // Builds the key in the same sheetGuid + tile id form that TilesTextureCache uses, and
            // releases one use of that texture.
            string tileID = SheetGuid + tiledImageDescriptor.mip[zoom].row[Row].tileId[Column];
            Singleton<TilesTextureCache>.Instance.RemoveTileTextureFromCache(tileID);
        }
    }
}
