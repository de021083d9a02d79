/*
 * Reports camera elevation as the interactive camera's world Y plus the main camera's local Y.
 * Update polls it every frame and raises OnCameraElevationChanged only when it moves more than
 * 0.01. Because the stored value starts at 0, the first frame fires unless the elevation is within
 * 0.01 of zero.
 */
using System;

using UnityEngine;

public class CameraPositionProvider : MonoBehaviour
{
    [SerializeField]
    private Transform mainCameraTransform;

    [SerializeField]
    private Transform InteractiveCamera;

    private float currentElevation = 0.0f;

    public Action<float> OnCameraElevationChanged = (a) => { }; 

    public float GetCurrentCameraElevation()
    {
        return InteractiveCamera.position.y + mainCameraTransform.localPosition.y;
    }

    private void Update()
    {
        var newElevation = this.GetCurrentCameraElevation();
        if (Math.Abs(this.currentElevation - newElevation) > 0.01f)
        {
            this.currentElevation = newElevation;
            this.OnCameraElevationChanged(this.currentElevation);
        }
    }
}
