/*
 * Keeps the camera, its image effects, fog, sun shadows and the controller height in step with the
 * settings held by Singleton<SettingsService>. RequireComponent puts the effect components on this
 * object, and Awake caches them before any handler runs. Start subscribes one handler per setting
 * and then calls each with the current value, so the scene matches the settings from the first
 * frame. OnDestroy removes the same ten handlers. Each handler writes its setting straight
 * through; VR, igloo mode and a missing sun are the only exceptions.
 */
using UnityEngine;
using aux;

[RequireComponent(typeof(EdgeDetectEffectNormals))]
[RequireComponent(typeof(SunShafts))]
[RequireComponent(typeof (Camera))]
[RequireComponent(typeof(SSAOEffect))]
[RequireComponent(typeof (ToneMapping))]
[RequireComponent(typeof (AntialiasingAsPostEffect))]
public class EffectsService : MonoBehaviour
{
  [SerializeField] private CharacterController charController;
  [SerializeField] private KinematicController kinematicController;
  [SerializeField] private Transform cameraHead;

  private Camera cameraComponent;
  private SSAOEffect SSAOEffectComponent;
  private ToneMapping ToneMappingComponent;
  private SunShafts SunShaftsComponent;
  public EdgeDetectEffectNormals EdgeDetectEffectNormalsComponent;
  private AntialiasingAsPostEffect AntialiasingAsPostEffectComponent;

  private void Awake()
  {
    cameraComponent = GetComponent<Camera>();
    SSAOEffectComponent = GetComponent<SSAOEffect>();
    ToneMappingComponent = GetComponent<ToneMapping>();
    SunShaftsComponent = GetComponent<SunShafts>();
    EdgeDetectEffectNormalsComponent = GetComponent<EdgeDetectEffectNormals>();
    AntialiasingAsPostEffectComponent = GetComponent<AntialiasingAsPostEffect>();
  }

  private void Start()
  {
    Singleton<SettingsService>.Instance.CurrentSettings.SSAOChanged += SSAOChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.ToneMappingChanged += ToneMappingChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.HDRChanged += HDRChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.AntiAliasingChanged += AntiAliasingChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.SunShaftsChanged += SunShaftsChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.FogChanged += FogChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.LightingChanged += LightingChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged += FOVChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged += VisibilityDistanceChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += CameraHeightChangedHandler;

    SSAOChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.SSAO);
    ToneMappingChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.ToneMapping);
    HDRChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.HDR);
    AntiAliasingChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.AntiAliasing);
    SunShaftsChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.SunShafts);
    FogChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.Fog);
    LightingChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.Lighting);
    FOVChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.FOV);
    VisibilityDistanceChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance);
    CameraHeightChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight);
  }

  private void OnDestroy()
  {
    Singleton<SettingsService>.Instance.CurrentSettings.SSAOChanged -= SSAOChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.ToneMappingChanged -= ToneMappingChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.HDRChanged -= HDRChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.AntiAliasingChanged -= AntiAliasingChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.SunShaftsChanged -= SunShaftsChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.FogChanged -= FogChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.LightingChanged -= LightingChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged -= FOVChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged -= VisibilityDistanceChangedHandler;
    Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged -= CameraHeightChangedHandler;
  }

  private void SSAOChangedHandler(bool value)
  {
    if (SSAOEffectComponent != null)
    {
      SSAOEffectComponent.enabled = value;
    }
  }

  private void ToneMappingChangedHandler(bool value)
  {
    // No null check is made here; the component is present because of RequireComponent.
    ToneMappingComponent.enabled = value;
  }

  private void HDRChangedHandler(bool value)
  {
    // HDR and the antialiasing post effect are switched together, so that effect runs only while
    // HDR is on.
    cameraComponent.hdr = value;
    AntialiasingAsPostEffectComponent.enabled = value; 
  }

  private void AntiAliasingChangedHandler(int value)
  {
    // While igloo mode is active the value is dropped rather than stored, so this handler does not
    // restore it afterwards.
    if (Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive)
    {
      return;
    }

    // Unity accepts 0, 2, 4 or 8 as the multisample count here.
    QualitySettings.antiAliasing = value;
  }


  private void SunShaftsChangedHandler(bool value)
  {
    // In VR, sun shafts stay off whatever the setting says.
    if (VRManager.VRActive)
    {
      SunShaftsComponent.enabled = false;
    }
    else
    {
      SunShaftsComponent.enabled = value;
    }
  }

  private void FogChangedHandler(bool value)
  {
    RenderSettings.fog = value;
  }

  private void LightingChangedHandler(bool enabled)
  {
    // Without a sun light the setting is ignored; otherwise true gives soft shadows and false
    // gives none.
    Light sun = UnityHelpers.Sun;

    if (sun == null)
    {
      return;
    }

    sun.shadows = enabled ? LightShadows.Soft : LightShadows.None;
  }

  private void FOVChangedHandler(float value)
  {
    // In VR the setting is ignored and the camera's field of view is left unchanged.
    if (VRManager.VRActive)
    {
      return;
    }

    cameraComponent.fieldOfView = value;
  }

  private void VisibilityDistanceChangedHandler(float value)
  {
    // Geometry beyond this distance from the camera is clipped.
    cameraComponent.farClipPlane = value;
  }

  /// <summary>
  /// Uses the same formula as OVRCameraHeightService's handler, but without its VR check, and moves
  /// cameraHead instead.
  /// </summary>
  private void CameraHeightChangedHandler(float value)
  {
    float height = value;

    charController.height = height;
    kinematicController.height = height;
    // Example: height 2 with radius 0.5 puts the head at (2 - 0.5) / 2 = 0.75. A height under
    // twice the radius, such as 0.8, is logged but still applied.
    float cameraPosY = (height - kinematicController.radius) / 2;

    if (kinematicController.height < 2 * kinematicController.radius)
    {
      Debug.LogError("this height is not supported:" + value);
    }

    // Only Y comes from the setting; X and Z are copied from the camera's own local position.
    cameraHead.localPosition = new Vector3(cameraComponent.transform.localPosition.x, cameraPosY, cameraComponent.transform.localPosition.z);
  }
}
