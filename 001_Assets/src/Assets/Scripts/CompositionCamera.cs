/*
 * Renders the 3D camera into a temporary render texture of a selectable size and blits that
 * texture to this camera's output, acting only when image effects are supported and the debug flag
 * is set. The Source property owns the texture: assigning it releases the previous one, retargets
 * UnityHelpers.Camera3d and raises a synchronous ResolutionChange event. OnEnable allocates after
 * the end of the frame and OnDisable releases. In debug mode, keypad plus and minus step through
 * the resolution presets and reallocate.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public sealed class RenderTo1024x768 : MonoBehaviour
{
  private enum ResolutionEnum
  {
    Small,
    Medium,
    Native
  }

  [SerializeField] private bool isDebugMode;

  private RenderTexture _source;
  private Camera composionCamera;
  private Resolution currentResolution;
  /// <summary>
  /// Starts as Small, the enum's default value, so the first texture is 640x480.
  /// </summary>
  private ResolutionEnum ResolutionType;

  private RenderTexture Source
  {
    get
    {
      return _source;
    }

    set
    {
      // Reassigning the current texture returns early, so the texture is not released and no event
      // fires.
      if (_source == value)
      {
        return;
      }

      if (_source != null)
      {
        RenderTexture.ReleaseTemporary(_source);
      }

      _source = value;

      aux.UnityHelpers.Camera3d.targetTexture = _source;
      Debug.LogWarningFormat("*********************************\n camera3d changed render target: {0}", _source);

      Events.CallSync(new ResolutionChange());
    }
  }

  public bool IsSupported
  {
    get
    {
      return SystemInfo.supportsImageEffects && isDebugMode;
    }
  }

  void Awake()
  {
    Debug.Log("*********************************\n initialize RenderTo1024x768, IsSupported: " + IsSupported);

    enabled = IsSupported;

    composionCamera = GetComponent<Camera>();
    composionCamera.enabled = IsSupported;
  }

  void Initialize()
  {
    // Native keeps this size, which is 1024x768 on iPhone and the screen size elsewhere; Small and
    // Medium override it below.
    int width = Application.platform == RuntimePlatform.IPhonePlayer ? 1024 : Screen.width;
    int height = Application.platform == RuntimePlatform.IPhonePlayer ? 768 : Screen.height;

    switch (ResolutionType)
    {
      case ResolutionEnum.Small:
      {
        width = 640;
        height = 480;
        break;
      }
      case ResolutionEnum.Medium:
      {
        width = 1024;
        height = 768;
        break;
      }
      default:
      {
        break;
      }
    }

    Source = RenderTexture.GetTemporary(width, height, 32);
  }

  void Release()
  {
    if (Source != null)
    {
      Source = null;
    }
  }

  void OnEnable()
  {
    if (Source == null)
    {
      StartCoroutine(LateInitialization());
    }
  }

  private IEnumerator LateInitialization()
  {
    yield return new WaitForEndOfFrame();
    Initialize();
  }

  void OnDisable()
  {
    Release();
  }

  void OnDestoy()
  {
    Release();
  }

  void OnRenderImage(RenderTexture original, RenderTexture destination)
  {
    // The camera's own image is ignored; only the Source texture reaches the destination.
    Graphics.Blit(Source, destination);
  }

  private void LateUpdate()
  {
    if (!isDebugMode)
    {
      return;
    }
    if (aux.UnityHelpers.Camera3d != null)
    {
      // Mirrors Camera3d's enabled state, so compositing stops whenever the 3D camera is off.
      composionCamera.enabled = aux.UnityHelpers.Camera3d.enabled && IsSupported;
    }
    if (Input.GetKeyDown(KeyCode.KeypadPlus))
    {
      IncreaseResolutionType();
    }
    if (Input.GetKeyDown(KeyCode.KeypadMinus))
    {
      DecreaseResolutionType();
    }
  }

  private void IncreaseResolutionType()
  {
    // Native has no case and stays Native; Initialize still allocates a fresh texture of the same
    // size and releases the old one.
    switch (ResolutionType)
    {
      case ResolutionEnum.Small:
      {
        ResolutionType = ResolutionEnum.Medium;
        break;
      }
      case ResolutionEnum.Medium:
      {
        ResolutionType = ResolutionEnum.Native;
        break;
      }
    }

    Initialize();
  }

  private void DecreaseResolutionType()
  {
    switch (ResolutionType)
    {
      case ResolutionEnum.Medium:
      {
        ResolutionType = ResolutionEnum.Small;
        break;
      }
      case ResolutionEnum.Native:
      {
        ResolutionType = ResolutionEnum.Medium;
        break;
      }
    }

    Initialize();
  }
}
