/*
 * Builds and owns the grid of VirtualTile objects for one mip level of a tiled image. Instances of
 * tilePrefab come from a pool that is set up in Awake. GenerateTiles checks the descriptor and
 * zoom, then appends one tile per grid cell, places it and hands it the prefab and parent.
 * RefreshTiles passes a coordinate helper to every tile. ClearTiles and OnDestroy return all
 * instances and empty the list. GenerateTiles never clears first, so callers clear before
 * regenerating, or the tiles are duplicated.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tile provider implementation of monobehaviour.
/// </summary>
public class TileProviderImpl : MonoBehaviour {

    public GameObject tilePrefab;
    public int tileSize = 256;

    private readonly List<VirtualTile> tiles = new List<VirtualTile>();

    void Awake()
    {

        if (tilePrefab != null)
        {
            // The pool is prepared with 30 as its size before GenerateTiles asks for any
            // instances.
            tilePrefab.CreatePool(30);
        }
    }

    void OnDestroy()
    {
        if (tilePrefab != null)
        {
            tilePrefab.RecycleAll();
        }
        tiles.Clear();
    }

    /// <summary>
    /// Clears the tiles.
    /// </summary>
    public void ClearTiles()
    {
        if (tilePrefab != null)
        {
            tilePrefab.RecycleAll();
        }

        foreach (VirtualTile tile in tiles)
        {
            // Unlike OnDestroy, ClearTiles also tells each tile to unload its texture before the
            // list is emptied.
            tile.UnloadTextureIfVisble();
        }

        tiles.Clear();
    }

    /// <summary>
    /// Refreshs the tiles.
    /// </summary>
    public void RefreshTiles(TiledImageCoordinateHelper coordinateHelper) {
        foreach (VirtualTile tile in tiles) {
            tile.Refresh(coordinateHelper);
        }
    }

    /// <summary>
    /// Generates the tiles.
    /// </summary>
    /// <param name="parent">Parent.</param>
    /// <param name="zoom">Zoom.</param>
    /// <param name="tiledImageDescriptor">Tiled image descriptor.</param>
    public void GenerateTiles(Transform parent, int zoom, vim.TiledImage tiledImageDescriptor, string sheetGuid)
    {
        int border_size = tiledImageDescriptor.borderSize;
        string name = tiledImageDescriptor.Name;

        if (tiledImageDescriptor.mip.Count == 0)
        {
            Debug.LogWarning("TiledImage : " + name + " no mips");
            return;
        }

        // An out-of-range zoom returns without a warning, and the existing tiles stay as they
        // were.
        if (zoom < 0 || zoom >= tiledImageDescriptor.mip.Count)
            return;

        // Let's create tiles here.
        int numberOfRows = tiledImageDescriptor.mip[zoom].row.Count;

        if (numberOfRows == 0)
        {
            Debug.LogWarning("TiledImage : " + name + " Has no tiles");
            return;
        }

        // The column count is read from row 0 and used for every row, so the grid assumes that
        // every row is as long as the first.
        int numberOfColumns = tiledImageDescriptor.mip[zoom].row[0].tileId.Count;

        if (numberOfColumns == 0)
        {
            Debug.LogWarning("TiledImage : " + name + " Has rows with no tiles");
            return;
        }

        for (int row = 0; row < numberOfRows; ++row)
        {
            // for every row.
            for (int column = 0; column < numberOfColumns; ++column)
            {
                VirtualTile tile = new VirtualTile();
                tile.Init(tileSize, zoom, row, column, sheetGuid);
                // positioning
                tile.X = column * (tileSize - border_size * 2);
                tile.Y = (numberOfRows - 1 - row) * (tileSize - border_size * 2);
                tile.Row = row;
                tile.Column = column;
                tile.SetTexture(tiledImageDescriptor, name, tilePrefab, parent);

                tiles.Add(tile);
            }
        }
    }

}
