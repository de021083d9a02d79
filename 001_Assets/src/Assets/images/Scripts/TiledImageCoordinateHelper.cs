/*
 * Converts between tile, image and screen positions for the tiled image that a TilesControllerImpl
 * shows. Every member reads the controller's current Zoom, Scale and positionAndSize, so the
 * results follow the live view. Grid sizes come from the tile count times tileSize at the current
 * mip. These can be larger than the real image at that level, which is width or height shifted
 * right by zoom. The difference becomes a vertical offset. Scaling is centred, so each origin is
 * moved back by half of the size gained, size*(scale-1)/2.
 */
using System;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

/// <summary>
/// Helper class that is used to translate coordinate between zoom and non zoom levels
/// of the tiled images.
/// </summary>
public class TiledImageCoordinateHelper
{
    /// <summary>
    /// The tiled image descriptor.
    /// </summary>
    private TiledImage tiledImageDescriptor;

    /// <summary>
    /// The tiled image controller.
    /// </summary>
    private TilesControllerImpl tiledImageController;

    public TiledImageCoordinateHelper(TiledImage tiledImageDescriptor, TilesControllerImpl tiledImageController)
    {
        this.tiledImageDescriptor = tiledImageDescriptor;
        this.tiledImageController = tiledImageController;
    }

    /// <summary>
    /// Gets image width of current zoom folder.
    /// </summary>
    /// <value>The width of the image.</value>
    public int ImageWidth
    {
        get {
            // Width comes from row 0's tile count: 5 tiles of 256 give 1280. A zoom with no mip or
            // no rows throws here.
            int num_of_columns = tiledImageDescriptor.mip[tiledImageController.Zoom].row[0].tileId.Count;
            return num_of_columns * tiledImageDescriptor.tileSize;
        }
    }
    
    /// <summary>
    /// Gets image height of current zoom folder.
    /// </summary>
    /// <value>The height of the image.</value>
    public int ImageHeight
    {
        get {
            int num_of_rows = tiledImageDescriptor.mip[tiledImageController.Zoom].row.Count;
            return num_of_rows * tiledImageDescriptor.tileSize;
        }
    }
    
    /// <summary>
    /// Gets the position of the tile manager.
    /// </summary>
    /// <value>The position.</value>
    public Vector2 Position
    {
        get {
            float scale = tiledImageController.Scale;
            
            Vector2 position = tiledImageController.positionAndSize.position;
            // With ImageWidth 1280 and scale 1.5, x moves left by 1280*0.5/2 = 320. The scaled
            // image then grows equally on both sides of the unscaled rect.
            position.x -= ImageWidth * (scale-1) / 2;
            position.y -= ImageHeight * (scale-1) / 2;
            
            return position;
        }
    }

    /// <summary>
    /// Gets the scaled position from the passed position.
    /// </summary>
    /// <returns>The scaled position.</returns>
    /// <param name="position">Position.</param>
    public Vector2 GetScaledPosition(Vector2 position) {
        // This applies the same centring shift as Position, but to a position the caller passes in
        // instead of the controller's.
        float scale = tiledImageController.Scale;

        Vector2 pos = position;
        pos.x -= ImageWidth * (scale-1) / 2;
        pos.y -= ImageHeight * (scale-1) / 2;

        return pos;
    }

    /// <summary>
    /// Gets the position of the tile on current zoom level
    /// </summary>
    /// <returns>The tile position.</returns>
    /// <param name="inverseRow">Inverse row.</param>
    /// <param name="column">Column.</param>
    public Vector2 GetTilePosition(int inverseRow, int column)
    {
        // the rows can be inversed, we reverse them back
        int row = tiledImageDescriptor.mip[tiledImageController.Zoom].row.Count -inverseRow -1;
        float scale = tiledImageController.Scale;
        Vector2 pos = new Vector2();
        pos.x += column * tiledImageDescriptor.tileSize;
        pos.y += row * tiledImageDescriptor.tileSize;
        
        pos *= scale;
        return ConvertImageCoordsIntoScreenCoords(pos);
    }

    /// <summary>
    /// Gets the width and height of the current zoom level.
    /// </summary>
    /// <returns>The real image width height.</returns>
    public Vector2 GetRealImageWidthHeight() {
        int zoom = tiledImageController.Zoom;
        float scale = tiledImageController.Scale;
        
        Vector2 image_size = new Vector2();
        // Each zoom level halves the real size through the shift. Width 3000 at zoom 2 gives 750,
        // which is then multiplied by scale.
        image_size.x = (tiledImageDescriptor.width >> zoom) * scale;
        image_size.y = (tiledImageDescriptor.height >> zoom) * scale;
        return image_size;
    }

    /// <summary>
    /// Convert passed position which represent position in image coordinate system into a position in
    /// a screen coordinate system.
    /// </summary>
    /// <returns>The image coordinates into screen coordinates.</returns>
    /// <param name="imagePosition">Image position.</param>
    public Vector2 ConvertImageCoordsIntoScreenCoords(Vector2 imagePosition, bool revert = false)
    {
        int zoom = tiledImageController.Zoom;
        float scale = tiledImageController.Scale;
        // This is the padding in the tile grid beyond the real image height. For example, 3 rows
        // of 256 give 768, and height 2000 at zoom 2 gives 500, so the offset is 268.
        int imageOffset = ImageHeight - (tiledImageDescriptor.height >> zoom);
        
        Vector2 position = tiledImageController.positionAndSize.position;
        position.x -= ImageWidth * (scale - 1)/2;
        position.y -= ImageHeight * (scale - 1)/2;
        position.y += (imageOffset-24) * scale;

        Vector2 res = position + imagePosition;
        if (revert) {
            // With revert set, the same origin is subtracted from the point instead of added,
            // which runs the conversion in the other direction.
            res = imagePosition - position;
        }
        
        return res;
    }

    /// <summary>
    /// Converts user input to coordinates in image coordinate system.
    /// </summary>
    /// <returns>The screen coordinates into image coordinates.</returns>
    /// <param name="ScreenPosition">Screen position.</param>
    public Vector2 ConvertScreenCoordsIntoImageCoords(Vector2 ScreenPosition)
    {
        // Only this member checks for a missing controller. The others use it directly and throw
        // when it is null.
        if (tiledImageController == null)
            return Vector2.zero;
        
        int zoom = tiledImageController.Zoom;
        float scale = tiledImageController.Scale;
        int imageOffset = ImageHeight - (tiledImageDescriptor.height >> zoom);
        
        Vector2 position = tiledImageController.positionAndSize.position;
        Vector2 extra_offsets = new Vector2();
        extra_offsets.x = ImageWidth * (scale - 1)/2;
        extra_offsets.y = ImageHeight * (scale - 1)/2;
        position -= extra_offsets;
        position.y += imageOffset * scale;
        
        // The result is not divided by scale, so it is measured in scaled image units from the
        // image's origin.
        Vector2 ret = ScreenPosition - position;
        
        return ret;
    }
}
