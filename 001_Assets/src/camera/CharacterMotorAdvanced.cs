/*
 * Each frame, Update maps inputMoveDirection onto the object's own axes, scales the forward or
 * backward part and the sideways part by their caps, and rotates the result back to world space.
 * Vertical speed starts from the previous frame's measured velocity: on the ground it becomes the
 * jump speed or zero, and in the air gravity lowers it down to the fall cap.
 * KinematicController.Move performs the step and returns collision flags. Velocity is then
 * measured from the actual change in position, so blocked motion reads as slower.
 * OnKinematicColliderHit records hit points.
 */
using System;
using UnityEngine;

/// <summary>
/// Walks the camera like a person (game navigation): moves it in the input direction at the movement's speeds,
/// lets it fall with gravity and jump, and moves it through KinematicController, which collides with the scene.
/// </summary>
[RequireComponent(typeof(KinematicController))]
public class CharacterMotorAdvanced : MonoBehaviour
{
	/// <summary>
	/// Speeds are in world units per second, and gravity is in units per second squared.
	/// </summary>
	[Serializable]
	public class CharacterMotorMovement
	{
		public float maxForwardSpeed = 3f;
		public float maxSidewaysSpeed = 2.5f;
		public float maxBackwardsSpeed = 2f;
		public float gravity = 10f;
		public float maxFallSpeed = 20f;
		public float jumpSpeed = 4f;

		[NonSerialized] public CollisionFlags collisionFlags;
		[NonSerialized] public Vector3 velocity;
		[NonSerialized] public Vector3 frameVelocity;
		[NonSerialized] public Vector3 hitPoint;
		/// <summary>
		/// Stays at an infinite x until the first Update copies hitPoint into it.
		/// </summary>
		[NonSerialized] public Vector3 lastHitPoint = new Vector3(Mathf.Infinity, 0, 0);
	}

	public CharacterMotorMovement movement = new CharacterMotorMovement();

	/// <summary>Where the person walks, in world space (length 1 at full speed).</summary>
	[NonSerialized] public Vector3 inputMoveDirection = Vector3.zero;
	[NonSerialized] public bool inputJump;

	private KinematicController controller;

	public bool IsGrounded
	{
		// Read from the flags of the previous Move, so a jump input takes effect on the frame
		// after landing.
		get { return (movement.collisionFlags & CollisionFlags.Below) != 0; }
	}

	private void Awake()
	{
		controller = GetComponent<KinematicController>();
	}

	private void Update()
	{
		var local = Quaternion.Inverse(transform.rotation) * inputMoveDirection;
		// When local.z is zero the backward cap is picked, but it is multiplied by zero.
		var speed = local.z > 0 ? movement.maxForwardSpeed : movement.maxBackwardsSpeed;
		// The input's vertical part is dropped. For example, a diagonal input (0.707, 0, 0.707)
		// gives (1.77, 0, 2.12).
		var walk = new Vector3(local.x * movement.maxSidewaysSpeed, 0, local.z * speed);
		var velocity = transform.TransformDirection(walk);

		float vertical = movement.velocity.y;
		if (IsGrounded)
			vertical = inputJump ? movement.jumpSpeed : 0f;
		else
			vertical = Mathf.Max(vertical - movement.gravity * Time.deltaTime, -movement.maxFallSpeed);
		velocity.y = vertical;

		var before = transform.position;
		movement.collisionFlags = controller.Move(velocity * Time.deltaTime);
		movement.lastHitPoint = movement.hitPoint;
		// A zero deltaTime would divide by zero, so the velocity is reset instead.
		movement.velocity = Time.deltaTime > 0 ? (transform.position - before) / Time.deltaTime : Vector3.zero;
		movement.frameVelocity = movement.velocity;
	}

	/// <summary>KinematicController hit the scene while moving the person: where, and a ceiling ends a jump.</summary>
	public void OnKinematicColliderHit(KinematicController.ColliderHit hit)
	{
		movement.hitPoint = hit.point;
		// A downward-facing surface, with normal y below zero, hit while the stored speed is
		// upward sets that upward speed to zero.
		if (hit.normal.y < 0f && movement.velocity.y > 0f)
			movement.velocity.y = 0f;
	}
}
