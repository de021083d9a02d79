/*
 * Draws a texture once as a screen-space quad, centred horizontally near the bottom of the 3D
 * camera's view.
 */
using UnityEngine;

public class WatermarkPlacerHelper 
{
    public static void PlaceWaterMark(Texture2D watermark, Material mat)
    {
        if (watermark == null || mat == null)
            return;

        GL.PushMatrix();
        // The pixel matrix puts (0,0) at the bottom-left corner, one unit per pixel. Push and Pop
        // restore the caller's matrices.
        GL.LoadPixelMatrix();

        mat.mainTexture = watermark;
        mat.color = Color.white;
        mat.SetPass(0);

        Vector2 origin;
        // Example: a camera 1920 wide and a watermark 256 wide give x = 832. In VR the quad is
        // raised to 300.
        origin.x = (aux.UnityHelpers.Camera3d.pixelWidth - watermark.width) * 0.5f;
        origin.y = 16;

        if (VRManager.VRActive)
            origin.y = 300;

        Vector2 size = new Vector2(watermark.width, watermark.height);

        GL.Begin(GL.QUADS);

        GL.TexCoord2(0, 0);
        GL.Vertex3(origin.x, origin.y, 0);

        GL.TexCoord2(0, 1);
        GL.Vertex3(origin.x, origin.y + size.y, 0);

        GL.TexCoord2(1, 1);
        GL.Vertex3(origin.x + size.x, origin.y + size.y, 0);

        GL.TexCoord2(1, 0);
        GL.Vertex3(origin.x + size.x, origin.y, 0);

        GL.End();

        GL.PopMatrix();
    }
}
