/*
 * Draws debug dots over a tiled image while the Debug flag is set. Red dots mark the four corners
 * and the centre of the full image, each mapped to the screen through the controller's coordinate
 * helper. A green dot marks the mouse position after a round trip through that helper, and a
 * yellow dot marks the raw mouse position.
 */
using UnityEngine;

[RequireComponent(typeof(TilesControllerImpl))]
public class TileEstimatingDebugger : MonoBehaviour
{
    /// <summary>
    /// False by default, so OnGUI does nothing until it is ticked in the inspector.
    /// </summary>
    [SerializeField] bool Debug;
    private TilesControllerImpl tilesController;
    public Texture2D highlightTexture, targetTexture;

    void Start ()
    {
        // The controller is fetched once in Start; RequireComponent keeps it on the same object.
        tilesController = GetComponent<TilesControllerImpl> ();
    }

    void OnGUI()
    {
        if(!Debug)
            return;

        if(tilesController == null)
            return;

        if(tilesController.enabled == false)
            return;

        TiledImageCoordinateHelper cordHelper = tilesController.GetCoordinateHelper ();
        
        if(cordHelper == null)
            return;


        Vector2 realImageWidthHeight = cordHelper.GetRealImageWidthHeight ();
        float realImageWidth = realImageWidthHeight.x;
        float realImageHeight = realImageWidthHeight.y;
		
		
        // Each 10x10 rect has its top-left corner at the mapped point, so every dot sits just
        // right of and below the exact spot.
        Vector2 xy_0_0_ScreenSpace = cordHelper.ConvertImageCoordsIntoScreenCoords (new Vector2 (0, 0), false);
        Rect xy_0_0_ScreenRect = new Rect (xy_0_0_ScreenSpace.x, xy_0_0_ScreenSpace.y, 10, 10);
		
        Vector2 xy_w_0_ScreenSpace = cordHelper.ConvertImageCoordsIntoScreenCoords (new Vector2 (realImageWidth, 0), false);
        Rect xy_w_0_ScreenRect = new Rect (xy_w_0_ScreenSpace.x, xy_w_0_ScreenSpace.y, 10, 10);
		
        Vector2 xy_0_h_ScreenSpace = cordHelper.ConvertImageCoordsIntoScreenCoords (new Vector2 (0, realImageHeight), false);
        Rect xy_0_h_ScreenRect = new Rect (xy_0_h_ScreenSpace.x, xy_0_h_ScreenSpace.y, 10, 10);
		
        Vector2 xy_w_h_ScreenSpace = cordHelper.ConvertImageCoordsIntoScreenCoords (new Vector2 (realImageWidth, realImageHeight), false);
        Rect xy_w_h_ScreenRect = new Rect (xy_w_h_ScreenSpace.x, xy_w_h_ScreenSpace.y, 10, 10);

        Vector2 xy_wm2_hm2_ScreenSpace = cordHelper.ConvertImageCoordsIntoScreenCoords (new Vector2 (realImageWidth/2, realImageHeight/2), false);
        Rect xy_wm2_hm2_ScreenRect = new Rect (xy_wm2_hm2_ScreenSpace.x, xy_wm2_hm2_ScreenSpace.y, 10, 10);
		
        // GUI.color tints every DrawTexture that follows until it is changed again.
        GUI.color = Color.red;
        //Left Top 00
        GUI.DrawTexture (xy_0_0_ScreenRect, targetTexture, ScaleMode.ScaleToFit);

        //Right Up
        GUI.DrawTexture (xy_w_0_ScreenRect, targetTexture, ScaleMode.ScaleToFit);

        //Left Down
        GUI.DrawTexture (xy_0_h_ScreenRect, targetTexture, ScaleMode.ScaleToFit);
		
        //Right Down
        GUI.DrawTexture (xy_w_h_ScreenRect, targetTexture, ScaleMode.ScaleToFit);
		
        //Center
        GUI.DrawTexture (xy_wm2_hm2_ScreenRect, targetTexture, ScaleMode.ScaleToFit);

        Vector2 mousePosition = GUIUtility.ScreenToGUIPoint(Input.mousePosition);
        // Flips y from the bottom-left origin to the GUI's top-left origin before mapping.
        mousePosition.y = Screen.height - mousePosition.y;
        Vector2 coordsInFullImageSpace = cordHelper.ConvertImageCoordsIntoScreenCoords (mousePosition, true);

        // When the mapped x falls outside 0..image width, the green and yellow dots are skipped
        // for this frame.
        if(coordsInFullImageSpace.x < 0 || coordsInFullImageSpace.x > realImageWidthHeight.x)
		    return;

        GUI.color = Color.green;
        Vector2 xy_w_h_MouseScreenSpace = cordHelper.ConvertImageCoordsIntoScreenCoords (coordsInFullImageSpace, false);
        Rect xy_MouseScreenRect = new Rect (xy_w_h_MouseScreenSpace.x, xy_w_h_MouseScreenSpace.y, 10, 10);
        GUI.DrawTexture (xy_MouseScreenRect, targetTexture, ScaleMode.ScaleToFit);

        GUI.color = Color.yellow;
        Rect yMouseScreenRect = new Rect (mousePosition.x, mousePosition.y, 10, 10);
        GUI.DrawTexture (yMouseScreenRect, targetTexture, ScaleMode.ScaleToFit);
    }
}
