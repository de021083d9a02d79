/*
 * Initializes the watermark placer with a texture and the inspector material, then switches
 * drawing on or off.
 */
using UnityEngine;

public class Watermark : MonoBehaviour 
{
    public WatermarkPlacerImpl watermarkPlacer;
    
    public UnityEngine.Material watermarkMaterial;

    bool Init (Texture2D watermarkTexture)
	{
		if (watermarkPlacer != null && watermarkMaterial != null && watermarkTexture != null)
			return watermarkPlacer.Init (watermarkTexture, watermarkMaterial);

		return false;
	}

	public void RemoveWatermark()
	{
        watermarkPlacer.PlaceWatermark(false);
    }

    public void PlaceWatermark(Texture2D texture)
    {
        // Init runs on every call, so each call can swap the texture. On failure drawing is left
        // unchanged and the failure is logged.
        bool error = !Init(texture);
        if (error == true)
        {
            DebugConsole.LogError(string.Format("Could not init watermark"));
            return;
        }
        watermarkPlacer.PlaceWatermark(true);
    }
}
