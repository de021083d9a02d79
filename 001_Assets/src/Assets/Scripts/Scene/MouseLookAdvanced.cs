/*
 * Turns look input from touch, keyboard, mouse, a 3D navigation device and the mouse wheel into
 * rotation of this object about the single axis chosen by axes, so that one instance can handle
 * yaw and another pitch. The Inject methods only add to per-frame accumulators. Update reads those
 * accumulators once and then zeroes them. In game navigation the object turns in place toward a
 * smoothed target, and otherwise the rotation orbits the camera around the scene pivot. Settings
 * values are read in Start and kept current by change events subscribed in Awake.
 */
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using vim;
using settings;

public class MouseLookAdvanced : MonoBehaviour
{

	/// <summary>
	/// Pitch in degrees, positive upward because it is the negated Euler x. It is kept within
	/// [minimumY, maximumY] and is resynced from the transform by ApplyTransform.
	/// </summary>
	private float rotationY;

	public enum RotationAxes
	{
		MouseX = 1,
		MouseY = 2
	}
	public RotationAxes axes = RotationAxes.MouseX;

	public float minimumX = -360F;
	public float maximumX = 360F;

	public float minimumY = -60F;
	public float maximumY = 60F;

	bool inversionY = false;
	bool inversionX = false;

	// Rotation sensitivity.
	float rotationSensitivity = 0.2F;

	// Rotation inertia.
	float rotationInertia = 0.6F;

	// Center rotation quaternion.
	Quaternion rotationX = Quaternion.identity;

	// Lerp to movement settings.
	public float smoothEpsilon = 0.999f;


	/// <summary>
	/// Applied on top of commonSensitivity, so with the defaults one keyboard unit becomes 0.5 *
	/// 0.18 = 0.09 degrees.
	/// </summary>
	float keyboardRotationSensivity = 0.18f;
	float commonSensitivity = 0.5f;

	//delta angles
	Vector2 touchDeltaAngles = Vector2.zero;
	/// <summary>
	/// Keyboard and mouse both add into this vector, so within one frame their deltas are summed.
	/// </summary>
	Vector2 deltaAngles = Vector2.zero;
	/// <summary>
	/// Device deltas are stored raw and are not scaled by commonSensitivity.
	/// </summary>
	Vector2 deltaSpaceWare = Vector2.zero;


	public AdvancedCamera advancedCamera { get; set; }

	public void InjectLookAxisByTouch(Vector2 delta)
	{
		// Touch deltas are kept separate so that Update can always apply them the game-mode way,
		// whichever navigation setting is active.
		touchDeltaAngles += delta * commonSensitivity;
	}

	public void InjectLookAxisByKeyboard(Vector2 delta)
	{
		deltaAngles += delta * commonSensitivity * keyboardRotationSensivity;
	}

	public void InjectLookAxisByMouse(Vector2 delta)
	{
		deltaAngles += delta * commonSensitivity;
	}

	public void InjectSpaceWare(Vector2 delta)
	{
		deltaSpaceWare += delta;
	}


	/// <summary>
	/// Only the last wheel message of a frame is kept. Update clears it, and only the non-game
	/// pitch orbit reads it.
	/// </summary>
	MouseWheel wheel = null;

	public void InjectMouseWheel(MouseWheel message)
	{

		wheel = message;
	}

	void Update()
	{
		if (touchDeltaAngles != Vector2.zero)
			UpdateGameMode(touchDeltaAngles);

		if (aux.Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation)
		{
			UpdateGameMode(deltaAngles);
		} else
		{
			UpdateNonGameMode();
		}

		// Zeroing the accumulators makes every delta apply to one frame only; otherwise the same
		// input would be reapplied every frame.
		touchDeltaAngles = Vector2.zero;
		deltaAngles = Vector2.zero;
		deltaSpaceWare = Vector2.zero;
		wheel = null;
	}

	void UpdateGameMode(Vector2 delta)
	{

		if (deltaSpaceWare != Vector2.zero)
		{

			//First - check for common spaceware orbit classic mode spinning
			//Verify parameter transform
			if (advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Camera || advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Helicopter)
			{
				// In Camera and Helicopter modes, device input joins the ordinary delta and is
				// smoothed the same way as mouse input.
				delta = delta + deltaSpaceWare;
			}
			else
			{
                Vector3 pivot = Vector3.zero;

				//pivot to orbit around
				if (Scene.vimRoot != null)
				{
					pivot = Scene.vimRoot.navigatePivot;
				}
				
				// The offset to the pivot is stored in local axes before rotating, then
				// re-expressed with the new rotation, so the camera swings around the pivot.
				Vector3 direction = transform.position - pivot;
				direction = transform.InverseTransformDirection(direction);
                    
                if (axes == RotationAxes.MouseX)
                {
					if (Mathf.Abs(deltaSpaceWare.x) > 0.001f)
					{
						transform.localRotation *= Quaternion.Euler(0, deltaSpaceWare.x, 0);

						direction = transform.TransformDirection(direction);
						advancedCamera.Move(pivot + direction - transform.position);
					}
                } else if (axes == RotationAxes.MouseY)
                {
					if (Mathf.Abs(deltaSpaceWare.y) > 0.001f)
					{
						float y = transform.localPosition.y;

						// Unity reports Euler x in 0..360. For example, looking 30° up gives x =
						// 330, so rotationY = -330 + delta, and the -180 wrap adds 360 to give
						// about 30.
						rotationY = -transform.localEulerAngles.x;
						rotationY += deltaSpaceWare.y;

						if (rotationY > 180f)
						{
							rotationY -= 360f;
						} else if (rotationY < -180f)
						{
							rotationY += 360f;
						}

						rotationY = Mathf.Clamp(rotationY, minimumY, maximumY);

						transform.localRotation = Quaternion.Euler(-rotationY, transform.localEulerAngles.y, 0);
						direction = transform.TransformDirection(direction);
						Vector3 target = pivot + direction;

						// The result positions advancedCamera, so this object's own local height
						// is removed from the target first.
						target.y -= y;

						advancedCamera.Move(target - advancedCamera.transform.position);
					}
                }
                
				// This resyncs rotationX and rotationY with the device-set rotation, so the
				// smoothed path below does not pull back toward stale targets.
				ApplyTransform();
            }
			
		}

		//if mode vrViewer, no mouseMove
		if (aux.Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive == true) {
			if (aux.Singleton<ViewerIglooControllerBridge>.Instance.IglooController != ViewerIglooControllerEnumeration.VRViewerCardboard) {
				return;
			}
		} 

		if (axes == RotationAxes.MouseX)
		{
			// rotationX is a target that accumulates yaw. Smooth moves the transform toward it
			// over several frames, so the target can lead the visible rotation.
			rotationX = rotationX * Quaternion.Euler(0f, (delta.x * (!inversionX ? 1 : -1)), 0f);  // In this line rotation around axis Y(spin you head).
			transform.localRotation = Smooth(transform.localRotation, rotationX);
		} else
		{
			if (VRManager.VRActive)
			{
				// Prevent up-down rotations and locking camera to prevent strange camera rolling
				return;
			}
			// In game mode pitch accumulates in rotationY rather than being reread from the
			// transform.
			rotationY += delta.y * (!inversionY ? 1 : -1);


			if (rotationY > 180f)
			{
				rotationY -= 360f;
			} else if (rotationY < -180f)
			{
				rotationY += 360f;
			}

			rotationY = Mathf.Clamp(rotationY, minimumY, maximumY);

			var previous = transform.localRotation;

			// Keeps the current yaw, applies the new pitch and sets roll to zero.
			var newRotation = Quaternion.Euler(-rotationY, transform.localEulerAngles.y, 0f);


            transform.localRotation = Smooth(previous, newRotation);
		}
	}

	/// <summary>
	/// Orbit navigation: rotations are applied immediately, without Smooth, and the position is
	/// rotated around the scene pivot.
	/// </summary>
	void UpdateNonGameMode()
	{
		Vector3 pivot = Vector3.zero;

		if (Scene.vimRoot != null)
		{
			pivot = Scene.vimRoot.navigatePivot;
		}


		Vector3 direction = transform.position - pivot;
		direction = transform.InverseTransformDirection(direction);

		if (deltaSpaceWare != Vector2.zero)
		{
			if (advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Player
				|| advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Target)
			{
				// Player and Target modes feed device input through the same orbit path as the
				// mouse. Camera and Helicopter modes are handled at the end by rotating in place.
				deltaAngles = deltaAngles + deltaSpaceWare;
			}
		}

		if (axes == RotationAxes.MouseX)
		{
			if (Mathf.Abs(deltaAngles.x) > 0.001f)
			{
				transform.localRotation *= Quaternion.Euler(0, deltaAngles.x, 0);
				direction = transform.TransformDirection(direction);
				transform.position = pivot + direction;

				if (Scene.vimRoot != null)
				{
					Scene.vimRoot.navigatePivot_trayStartAnimate();
				}
			}

			if (aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Naviswork && aux.Singleton<AdvancedCamera>.Instance.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.NavisFly)
			{
				// NavisFly keeps turning each frame from the camera's mouse offset. For example,
				// an offset of 0.5 at 60 fps turns 0.5 * (1/60) * 200 ≈ 1.67°.
				transform.localRotation *= Quaternion.Euler(0, advancedCamera.normalizedMouseOffset.x * Time.deltaTime * 200f, 0);
			}


		} else if (axes == RotationAxes.MouseY)
		{
			if (Mathf.Abs(deltaAngles.y) > 0.001f)
			{

				float y = transform.localPosition.y;

				rotationY = -transform.localEulerAngles.x;
				rotationY += deltaAngles.y;

				if (rotationY > 180f)
				{
					rotationY -= 360f;
				} else if (rotationY < -180f)
				{
					rotationY += 360f;
				}

				rotationY = Mathf.Clamp(rotationY, minimumY, maximumY);

				transform.localRotation = Quaternion.Euler(-rotationY, transform.localEulerAngles.y, 0);
				direction = transform.TransformDirection(direction);
				Vector3 target = pivot + direction;

				target.y -= y;

				advancedCamera.transform.localPosition = target;

				if (Scene.vimRoot != null)
				{
					Scene.vimRoot.navigatePivot_trayStartAnimate();
				}

			}

			if (wheel != null && aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Naviswork && aux.Singleton<AdvancedCamera>.Instance.navigateSubMode ==  AdvancedCamera.SceneNavigationSubModeEnum.NavisOrbit)
			{
				rotationY = -transform.localEulerAngles.x;
				// Each wheel unit is 50° of pitch, with the sign reversed: a wheel delta of 0.1
				// lowers rotationY by 5°.
				rotationY += -wheel.delta * 50f;

				if (rotationY > 180f)
				{
					rotationY -= 360f;
				} else if (rotationY < -180f)
				{
					rotationY += 360f;
				}

				rotationY = Mathf.Clamp(rotationY, minimumY, maximumY);

				transform.localRotation = Quaternion.Euler(-rotationY, transform.localEulerAngles.y, 0);

			}

		}

		// Camera and Helicopter device modes rotate the object in place without moving it.
		if (deltaSpaceWare != Vector2.zero)
		{
			if (advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Camera
				|| advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Helicopter)
			{

				if (axes == RotationAxes.MouseX)
				{
					transform.localRotation *= Quaternion.Euler(0, deltaSpaceWare.x, 0);
				} else
				{
					rotationY = -transform.localEulerAngles.x;
					rotationY += deltaSpaceWare.y;

					if (rotationY > 180f)
					{
						rotationY -= 360f;
					} else if (rotationY < -180f)
					{
						rotationY += 360f;
					}

					rotationY = Mathf.Clamp(rotationY, minimumY, maximumY);

					transform.localRotation = Quaternion.Euler(-rotationY, transform.localEulerAngles.y, 0);

				}

			}
		}

	}


	void Awake()
	{
		// Subscribing in Awake lets later settings changes reach the fields, and Start then copies
		// the values current at that moment.
		aux.Singleton<SettingsService>.Instance.CurrentSettings.MouseInertiaChanged += RotationInertiaChanged;
		aux.Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionHorizontalChanged += InvertionHorizontalChanged;
		aux.Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionVerticalChanged += InvertionVerticalChanged;
		aux.Singleton<SettingsService>.Instance.CurrentSettings.MouseSensitivityChanged += CommonSensitivityChanged;

	}


	// Use this for initialization
	void Start()
	{
		// Make the rigid body not change rotation
		if (GetComponent<Rigidbody>())
			GetComponent<Rigidbody>().freezeRotation = true;

		// Seeds the targets from the starting rotation, so the first Smooth call does not swing
		// toward identity.
		ApplyTransform();

		rotationInertia = aux.Singleton<SettingsService>.Instance.CurrentSettings.MouseInertia;
		inversionY = aux.Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionVertical;
		inversionX = aux.Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionHorizontal;
		commonSensitivity = aux.Singleton<SettingsService>.Instance.CurrentSettings.MouseSensitivity;

	}

	public void ApplyTransform()
	{
		rotationX = transform.localRotation;
		rotationY = -transform.localEulerAngles.x;
	}

	/// <summary>
	/// This returns q2 once the two rotations are nearly equal. Otherwise it moves a fraction
	/// deltaTime / (0.2 * inertia) of the way, clamped to [0,1]. At 60 fps with inertia 0.6 that is
	/// about 0.0167 / 0.12 ≈ 0.14 per frame, and an inertia of 0 gives infinity, which is clamped
	/// to 1 and snaps.
	/// </summary>
	private Quaternion Smooth(Quaternion q1, Quaternion q2)
	{

		//Don't smooth if move is smaller than epsilon.
		//We dont need to smooth the movement for really small iterations.
		if (Quaternion.Dot(q1, q2) > smoothEpsilon)
			return q2;

		float normalizedInertia = Mathf.Clamp(Time.deltaTime / (rotationSensitivity * rotationInertia), 0, 1);
		return Quaternion.Slerp(q1, q2, normalizedInertia);
	}


	/// <summary>
	/// Inertia changed
	/// </summary>
	void RotationInertiaChanged(float value)
	{
		rotationInertia = value;
	}

	//For now for testing it will inverse rotation
	//for camera by Up/Down and W/S + Up/Dow
	void InvertionVerticalChanged(bool enabled)
	{
		inversionY = enabled;
	}

	//Inversion by X - A/D and Left/Right
	void InvertionHorizontalChanged(bool enabled)
	{
		inversionX = enabled;
	}

	/// <summary>
	/// Set common sensitivity
	/// </summary>
	void CommonSensitivityChanged(float value)
	{
		commonSensitivity = value;
	}

}
