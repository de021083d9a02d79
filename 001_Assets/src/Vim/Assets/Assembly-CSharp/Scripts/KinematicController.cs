/*
 * Moves a capsule-shaped character against triangles collected from SceneBuilder2, instead of
 * using a physics collider. Move splits the motion into short sub-steps. Each sub-step runs
 * moveStep, which advances the position and then, in up to 10 passes, attaches it to the ground,
 * halves the step near contacts, climbs small steps or pushes out of overlaps. The resulting
 * CollisionFlags are returned, and on contact a ColliderHit is sent to CharacterMotorAdvanced.
 */
using System;
using UnityEngine;

public class KinematicController : MonoBehaviour
{
	public float slopeLimit;
	public float stepOffset;
	public float skinWidth;
	public Vector3 center;
	public float radius;
	public float height;


	private CharacterMotorAdvanced characterMotorAdvanced;

	public KinematicController()
	{
	}

	public void Awake()
	{
		characterMotorAdvanced = GetComponent<CharacterMotorAdvanced>();
	}

	/// <summary>
	/// Moves by motion and returns where contact happened. The position changes only if collisions
	/// are off or triangles were collected.
	/// </summary>
	public CollisionFlags Move(Vector3 motion)
	{
		// disable collision detection
		if (!aux.Singleton<FeaturesHlp>.Instance.CollisionsDetector)
		{
			// With collision detection off, the motion is applied directly with no contact tests.
			transform.position += motion;
			return CollisionFlags.None;
		}

		bool flyMode = aux.Singleton<FeaturesHlp>.Instance.FlyMode;

		// With no open scene or a near-zero motion, the position is left unchanged.
		if (SceneBuilder2.Instance == null || !SceneBuilder2.Instance.IsOpened)
			return CollisionFlags.None;

		if (motion.magnitude <= Mathf.Epsilon)
			return CollisionFlags.None;

		CollisionFlags resFlags = CollisionFlags.None;
		Vector3 collideNormal = new Vector3();
		Vector3 collidePoint = new Vector3();
		SceneBuilder2.Obj collideObj = null;


		// Sub-steps are no longer than radius+skinWidth. For |motion| = 1 with radius 0.3 and skin
		// 0.05: 1/0.35 → 2, plus 1 gives 3 steps of 0.333.
		int iterRng = (int)(motion.magnitude / (radius + skinWidth)) + 1;

		Vector3 prevPosWorld = transform.position;
		// Works on the capsule centre; center is added back before writing transform.position.
		Vector3 posWorld = transform.position - center;

		float h = this.height;
		// The height is clamped to at least one diameter so the capsule has two hemispheres.
		if (h < 2.0f * radius)
		{
			h = 2.0f * radius;
		}

		float h2 = this.radius + this.radius * 0.5f + skinWidth; // 0.5f - scale factor to more accurately bound the cylinder

		// The query capsule is extended by stepOffset so the triangles a step-up could reach are
		// collected too.
		float capsuleHeight = h * 0.5f + stepOffset;
		float capsuleBottomCenter = capsuleHeight - h2;
		if (capsuleBottomCenter < 0.0f)
			capsuleBottomCenter = 0.0f;

		Vector3 capsulePointBottom = posWorld;
		Vector3 capsulePointTop = posWorld;
		capsulePointBottom.y += capsuleBottomCenter;
		capsulePointTop.y -= capsuleBottomCenter;

		// Triangles along the swept capsule are gathered once here, and moveStep and the raycasts
		// query only this set.
		if (!SceneBuilder2.Instance.beginCollectTriangles(capsulePointBottom, capsulePointTop, h2, motion, 268435199))
			return CollisionFlags.None;

		int iter = 0;
		try
		{
			var dp = motion / iterRng;
			// If a sub-step moves less than sqrt(1/8) ≈ 0.35 of its length, the remaining steps
			// are skipped as blocked.
			float spSq = dp.sqrMagnitude * 0.125f;
			for (int i = 0; i < iterRng; i++)
			{
				var ps = posWorld;

				moveStep(flyMode, ref posWorld, h, dp, ref iter, ref resFlags, ref collideNormal, ref collidePoint, ref collideObj);

				var ds = posWorld - ps;
				if (ds.sqrMagnitude < spSq)
				{
					break;
				}
			}
		}
		finally
		{
			// The collection is always closed, even if a step throws.
			SceneBuilder2.Instance.endCollectTriangles();
		}

		posWorld += center;
		transform.position = posWorld;

		if (resFlags != CollisionFlags.None)
		{
			collideNormal.Normalize();
			var ch = new ColliderHit
			{
				collider = collideObj,
				normal = collideNormal,
				point = collidePoint
			};
			ch.controller = this;
			// The hit direction is the real displacement. If the character was fully blocked, the
			// requested motion is used instead.
			ch.moveDirection = posWorld - prevPosWorld;
			ch.moveLength = ch.moveDirection.magnitude;
			if (ch.moveLength <= Mathf.Epsilon)
			{
				ch.moveDirection = motion;
			}
			ch.moveDirection = ch.moveDirection.normalized;
			if (characterMotorAdvanced != null)
			{
				characterMotorAdvanced.OnKinematicColliderHit(ch);
			}
		}

		return resFlags;
	}

	/// <summary>
	/// Applies one sub-step to pos and resolves contacts in up to 10 passes. Each continue re-tests
	/// the adjusted position, and the final break means there is no remaining contact.
	/// </summary>
	private void moveStep(bool flyMode, ref Vector3 pos, float h, Vector3 motion, ref int iteration, ref CollisionFlags res, ref Vector3 collideNormal, ref Vector3 collidePoint, ref SceneBuilder2.Obj collideObj)
	{
		var posInit = pos;
		pos += motion;

		float hs = h * 0.5f;
		// Here h2 is the half-length of the cylinder part, which is the offset from the centre to
		// each hemisphere centre.
		float h2 = hs - this.radius;

		Vector3 nearestPtLocal = new Vector3();

		for (int i = 0; i < 10; i++)
		{
			++iteration;

			float rayCastDist = -1.0f;
			// ground attach
			if (!flyMode)
			{
				var txrth = new Ray(pos, new Vector3(0.0f, -1.0f, 0.0f));
				SceneBuilder2.RaycastHitObj txHit;
				if (SceneBuilder2.Instance.Raycast(txrth, out txHit, 1e18f, 268435199, false))
				{
					// rayCastDist becomes the gap between the feet and the ground, and stays -1
					// when no ground lies within hs + stepOffset.
					if (txHit.distance <= hs + stepOffset)
					{
						rayCastDist = txHit.distance - hs;

						if (rayCastDist <= 0.0f)
						{
							// When the feet are below the ground, the capsule is lifted so they
							// rest on it and the contact counts as Below.
							pos.y -= rayCastDist;

							motion = pos - posInit;

							res = CollisionFlags.Below;
							collidePoint = txHit.point;
							collideNormal = Vector3.up;

							rayCastDist = 0.0f;
						}
					}
				}
				else
				{
					// With no ground under the character, downward motion is cancelled so it never
					// falls.
					if (motion.y < 0.0f)
					{
						motion.y = 0.0f;
						pos = posInit + motion;
						res = CollisionFlags.Below;
						collidePoint = pos;
						collidePoint.y -= hs;
						collideNormal = Vector3.up;
					}
				}
			}


			// np is the nearest collected point to the capsule, and processedPosL/processedPosCur
			// are the matching sphere centres at the start and end of the step.
			if (SceneBuilder2.Instance.NearestPointInTrianglesCollected(pos, radius + skinWidth, h + 2.0f * skinWidth, out nearestPtLocal, out collideObj))
			{
				var np = collidePoint = nearestPtLocal;
				var processedPosL = posInit;
				var processedPosCur = pos;

				// check vertical offset only
				if (np.y > pos.y + h2)
				{
					// move up
					processedPosL.y += h2;
					// A contact above the cylinder is measured from the top hemisphere centre.
					processedPosCur.y += h2;

					if (res == CollisionFlags.None)
					{
						res = CollisionFlags.Above;

						collideNormal = processedPosCur - np;
					}
				}
				else if (np.y < pos.y - h2)
				{
					// move down
					processedPosL.y -= h2;
					// A contact below the cylinder is measured from the bottom hemisphere centre.
					processedPosCur.y -= h2;

					if (res == CollisionFlags.None)
					{
						res = CollisionFlags.Below;
						collideNormal = processedPosCur - np;
					}
					else if ((res == CollisionFlags.Below) && np.y < processedPosCur.y - skinWidth)
					{
						collideNormal = processedPosCur - np;
					}
				}
				else
				{
					var ds = np - pos;
					ds.y = 0;
					if (ds.sqrMagnitude < skinWidth * skinWidth)
					{
						// if point is too close - do small step
						motion *= 0.5f;
						// A side contact closer than skinWidth horizontally halves the step and
						// retries.
						pos = posInit + motion;
						continue;
					}

					// adjust cur object pos y
					processedPosL.y += np.y - pos.y;
					// For a side contact, both reference points are moved to the contact's height,
					// so the distance becomes horizontal.
					processedPosCur.y += np.y - pos.y;

					if (res == CollisionFlags.None)
					{
						res = CollisionFlags.Sides;
						collideNormal = processedPosCur - np;
						collideNormal.y = 0;

					}
				}

				// check if motion go throw collider
				if ((np - processedPosL).sqrMagnitude <= (pos - posInit).sqrMagnitude)
				{
					// small step
					motion *= 0.5f;
					// If the contact is nearer the start than the step length, the step could pass
					// through it, so the step is halved.
					pos = posInit + motion;
					continue;
				}
				else
				{
					var ds = processedPosCur - np;
					// overlap is how far the sphere reaches into the contact, and any overlap
					// within skinWidth counts as resolved.
					var overlap = Mathf.Max(0.0f, radius - ds.magnitude);
					if (overlap <= skinWidth + Mathf.Epsilon)
					{
						break;
					}

					ds.Normalize();

					if (res != CollisionFlags.Above)
					{
						if (flyMode)
						{
							// In fly mode, a contact higher than radius/2 but no higher than
							// stepOffset above the feet, and lying ahead of the motion, is climbed
							// if a forward ray at step height hits nothing.
							var stepOffsetTest = np.y - (pos.y - hs);
							if (stepOffsetTest <= stepOffset && stepOffsetTest > radius * 0.5f &&
								Vector3.Angle(motion, np - pos) < 90)
							{
								SceneBuilder2.RaycastHitObj stepRayHit;
								var stepStart = posInit;
								stepStart.y -= hs - stepOffset;
								var stepDir = np - pos;
								stepDir.y = 0;
								stepDir.Normalize();

								if (stepDir.sqrMagnitude > 0.2f)
								{
									var stepRay = new Ray(stepStart, stepDir);
									if (!SceneBuilder2.Instance.RaycastCollected(stepRay, out stepRayHit, radius + radius * 0.5f + skinWidth))
									{
										pos += new Vector3(0.0f, stepOffsetTest, 0.0f);
										motion = pos - posInit;
										continue;
									}
								}
							}
						}
						else if (rayCastDist >= 0.0f && Vector3.Angle(motion, np - pos) < 90)
						{
							SceneBuilder2.RaycastHitObj stepRayHit;
							var stepDir = np - pos;
							stepDir.y = 0;
							stepDir.Normalize();

							if (stepDir.sqrMagnitude > 0.2f)
							{
								var stepStart = pos;
								stepStart.y -= hs + rayCastDist - stepOffset;
								var stepRay = new Ray(stepStart, stepDir);
								if (!SceneBuilder2.Instance.RaycastCollected(stepRay, out stepRayHit, radius + radius * 0.5f + skinWidth))
								{
									var pl2bot = pos.y - hs;
									var delta = np.y - pl2bot;
									if ((delta + rayCastDist) <= stepOffset)
									{
										if (rayCastDist > 0.0f)
										{
											collideNormal.Set(0.0f, 1.0f, 0.0f);
										}

										var dnp = np - pos;
										dnp.y = 0;
										// The hemisphere's rise above its lowest point at
										// horizontal distance d is r - sqrt(r² - d²). With r = 0.5
										// and d = 0.3 it is 0.5 - 0.4 = 0.1, and this is
										// subtracted so the lift is not overcounted.
										var stepHeight = radius - Mathf.Sqrt(radius * radius - dnp.sqrMagnitude);

										pos.y += np.y - pl2bot - stepHeight;
										motion = pos - posInit;
										continue;
									}
								}
							}
						}
					}

					// Otherwise the capsule is pushed away from the contact by the overlap, and
					// motion is recomputed so the tunnelling test uses the new travel.
					pos += ds * overlap;

					// update motion to point throw pl2
					motion = pos - posInit;
					continue;
				}
			}

			break;
		}
	}

	/// <summary>
	/// Contact data that Move passes to CharacterMotorAdvanced.OnKinematicColliderHit: the object
	/// hit, the unit normal and point, and the normalised move direction with its length.
	/// </summary>
	public class ColliderHit
	{
		public SceneBuilder2.Obj collider
		{
			get;
			set;
		}

		public KinematicController controller
		{
			get;
			set;
		}

		public Vector3 moveDirection
		{
			get;
			set;
		}

		public float moveLength
		{
			get;
			set;
		}

		public Vector3 normal
		{
			get;
			set;
		}

		public Vector3 point
		{
			get;
			set;
		}
	}
}
