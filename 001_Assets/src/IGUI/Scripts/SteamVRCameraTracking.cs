/*
 * Moves the object to follow the tracked headset in the horizontal plane only, scaled by 3.28084,
 * while it keeps its own local height.
 */
using UnityEngine;

public class SteamVRCameraTracking : SteamVR_TrackedObject
{
    void Start()
    {
        if (index != SteamVR_TrackedObject.EIndex.Hmd)
        {
            Debug.LogError("SteamVRCameraTracking should be assigned HDM tracking index");
        }

    }

    protected override void AssignPosition(Vector3 position)
    {
        position *= 3.28084f;

        position.y = transform.localPosition.y;
        transform.localPosition = position;
    }
}
