/*
 * Draws the watermark after each render of its camera once Init has supplied a texture and
 * material, while placeWatermark is true.
 */
using UnityEngine;

public class WatermarkPlacerImpl : MonoBehaviour {

    public UnityEngine.Texture2D watermark;
    public UnityEngine.Material material;

    public bool placeWatermark;

    bool inited = false;

    public void PlaceWatermark(bool state)
    {
        // Calls made before a successful Init are ignored.
        if (!inited)
            return;
        placeWatermark = state;
    }

    public bool Init(UnityEngine.Texture2D watermark, UnityEngine.Material material)
    {

        if (watermark == null)
        {
            return false;
        }
        if (material == null)
        {
            return false;
        }

        this.material = material;
        this.watermark = watermark;

        inited = true;
        return true;
    }

    /// <summary>
    /// Unity invokes OnPostRender only on components attached to a camera.
    /// </summary>
    void OnPostRender()
    {
        if (NeedToPlaceWatermark())
        {
            WatermarkPlacerHelper.PlaceWaterMark(watermark, material);
        }
    }

    bool NeedToPlaceWatermark()
    {
        // The Unity object checks also fail for destroyed textures or materials.
        return placeWatermark && watermark && material;
    }
}
