/*
 * Moves the camera axis transform to a height derived from the camera-height setting, but only
 * while Singleton<OVRWrapper> reports OVRActive; otherwise each value is dropped. Start subscribes
 * to CameraHeightChanged and applies the current value at once, and OnDestroy unsubscribes.
 */
using UnityEngine;
using aux;

public class OVRCameraHeightService : MonoBehaviour
{
  [SerializeField] private CharacterController charController;
  [SerializeField] private KinematicController kinematicController;

  private Transform OVRCameraAxisController;

  private void Awake()
  {
    Debug.LogError("TODO");
    OVRCameraAxisController = GetComponent<Transform>();
  }

  private void Start()
  {
    Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += CameraHeightChangedHandler;
    CameraHeightChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight);
  }

  private void OnDestroy()
  {
    Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged -= CameraHeightChangedHandler;
  }

  private void CameraHeightChangedHandler(float value)
  {
    if (!Singleton<OVRWrapper>.Instance.OVRActive)
    {
      return;
    }

    float height = value;

    charController.height = height;
    kinematicController.height = height;
    // Example: height 1.8 with radius 0.3 gives a local Y of (1.8 - 0.3) / 2 = 0.75.
    float cameraPosY = (height - kinematicController.radius) / 2;

    // Heights under twice the radius are only logged; the values set above are still applied.
    if (kinematicController.height < 2 * kinematicController.radius)
    {
      Debug.LogError("this height is not supported:" + value);
    }

    OVRCameraAxisController.localPosition = new Vector3(OVRCameraAxisController.localPosition.x, cameraPosY, OVRCameraAxisController.localPosition.z);
  }
}
