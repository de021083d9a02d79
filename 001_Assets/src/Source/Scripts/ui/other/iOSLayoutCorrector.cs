/*
 * Moves an iGUI element up so that a given point stays visible above the on-screen keyboard, and
 * animates it between its original offset and a corrected offset. SetTouchScreenKeyboardHeight
 * stores the keyboard height. PointInCenter uses that height to compute correctedPosition. Setting
 * Corrected then drives the inherited animation from FromPosition to TargetPosition, one step at a
 * time through animateTargetElement. Restore heads back to the original offset, and when an
 * animation ends in the original state the target is released.
 */
using System;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using Screen = UnityEngine.Screen;
using application.logic;
using ui.screens.gallery.mvc;

namespace ui
{
	[RequireComponent (typeof (iGUIRoot))]
	public sealed class iOSLayoutCorrector : Animatable
	{
		[SerializeField] public bool debug;

		[NonSerialized] private iGUIElement _targetElement;
		public event Action<iGUIElement> OnTargetChanged;

		[NonSerialized] private Vector2 initialPositionOfTargetElement = Vector2.zero;
		[NonSerialized] private Vector2 initialPositionOfTargetElementRelative = Vector2.zero;

		private Vector2 previousPosition, correctedPosition;

		protected override void Awake ()
		{
			base.Awake ();
			// The corrector is active only in the iOS player, or on any platform when debug is
			// ticked.
			enabled = Application.platform == RuntimePlatform.IPhonePlayer || debug;
			onUpdateName = "animateTargetElement";
			// The component starts uncorrected, because Corrected reads the inverse of this state.
			_originalState = true;

			// When an animation ends back in the original state, the target is dropped, and the
			// setter resets the stored start positions.
			AnimationFinished += state =>
			{
				if (state)
					TargetElement = null;
			};
		}

		public iGUIElement TargetElement
		{
			get
			{
				// If no target has been set explicitly, the Holder element itself is the one that
				// moves.
				return _targetElement == null ? Holder : _targetElement;
			}
			set
			{
				if (_targetElement == value)
					return;

				if (TargetElement != null && TargetElement.positionAndSize.position != initialPositionOfTargetElement)
					TargetElement.setPosition (initialPositionOfTargetElement);

				// A pending correction belongs to the outgoing element, so it is discarded here
				// without animating.
				if (Corrected)
				{
					_originalState = true;
					_pointInCenter = Single.NegativeInfinity;
				}

				_targetElement = value;

				initialPositionOfTargetElement = _targetElement != null ? _targetElement.positionAndSize.position : Vector2.zero;
				// The relative offset (rect minus baseRect) is the space that originalPosition,
				// correctedPosition and the animation all use. The absolute position serves only
				// to put the element back on release.
				initialPositionOfTargetElementRelative = _targetElement != null ? _targetElement.rect.position - _targetElement.baseRect.position : Vector2.zero;
				originalPosition = initialPositionOfTargetElementRelative;

				if (OnTargetChanged != null)
					OnTargetChanged (_targetElement);
			}
		}

		public void SetTouchScreenKeyboardHeight (string arg)
		{
			// Empty or non-numeric input leaves the previous height unchanged; non-numeric input
			// is also logged.
			if (String.IsNullOrEmpty (arg))
				return;

			int tmp = 0;

			if (!Int32.TryParse (arg, out tmp))
			{
				Debug.LogError ("Can't parse TouchScreenKeyboardHeight: " + arg);
				return;
			}

			TouchScreenKeyboardHeight = tmp;
		}

		private int _touchScreenKeyboardHeight = 353;

		public int TouchScreenKeyboardHeight
		{
			get { return _touchScreenKeyboardHeight; }
			private set
			{
				if (_touchScreenKeyboardHeight == value)
					return;

				_touchScreenKeyboardHeight = value;
			}
		}

		/// <summary>
		/// This is the most negative correction allowed: the bottom panel's height (0 when
		/// minimized) minus the keyboard height. For example, a panel of 100 and a keyboard of 353
		/// give -253, so the element rises by at most 253.
		/// </summary>
		private float MaxCorrection
		{
			get
			{
				float screenHeight = Singleton<ui.screens.BottomPanel>.Instance.Minimized ?
                    0 : Singleton<ui.screens.BottomPanel>.Instance.Holder.rect.height;

				return screenHeight - TouchScreenKeyboardHeight;
			}
		}

		private float _pointInCenter = Single.NegativeInfinity;

		public float PointInCenter
		{
			get { return _pointInCenter; }
			set
			{
				float yOffset = TargetElement == Holder ? TargetElement.rect.y : 0;
				float v = value - yOffset;

				if (Mathf.Approximately (_pointInCenter, v))
					return;

				// release is the centre of the area above the keyboard. Example: screen 1024,
				// keyboard 353 and offset 0 give release 335.5. A point at 600 then asks for
				// -264.5, and MaxCorrection -253 limits that to -253.
				float release = (Screen.height - TouchScreenKeyboardHeight) * .5f - yOffset;
				float correction = Mathf.Max (release - v, MaxCorrection);

				// From the uncorrected state only upward shifts (zero or below) are allowed, so a
				// point already above release needs nothing. Once the element is corrected,
				// positive values can move it back down.
				if (!Corrected)
					correction = Mathf.Min (correction, 0f);

				if (Mathf.Approximately (correction, 0f) && !IsInTheProcessOfAnimation)
					return;

				_pointInCenter = v;

				// A running animation is aborted and only the point is recorded; this call
				// computes no new corrected position.
				if (IsInTheProcessOfAnimation)
				{
					AbortAnimation ();
					return;
				}

				// If the element is already corrected, its current corrected offset becomes the
				// new start and the state flips back silently. The next Corrected = true then
				// animates from the old correction to the new one.
				if (Corrected)
				{
					originalPosition = correctedPosition;
					_originalState = true;
				}

				float yOrigin = TargetElement.rect.y - TargetElement.baseRect.y;

				float y = yOrigin + correction;
				correctedPosition.Set (originalPosition.x, y);
			}
		}

		private Vector2 originalPosition = Vector2.zero;

		private void Restore ()
		{
			if (Single.IsNegativeInfinity (PointInCenter))
			{
				if(!IsInTheProcessOfAnimation)
					TargetElement = null;
				return;
			}

			_pointInCenter = Single.NegativeInfinity;

			originalPosition = initialPositionOfTargetElementRelative;
			Corrected = false;
		}

		public void animateTargetElement (Vector2 position)
		{
			// The element moves by the difference from the last step rather than to an absolute
			// spot. Its real offset is then re-read, so the next difference starts from where the
			// element actually is.
			TargetElement.updatePositionDiff (position - previousPosition);
			previousPosition = TargetElement.rect.position - TargetElement.baseRect.position;
		}

		protected override bool HideInOriginalState { get { return  false; } }

		public bool Corrected
		{
			get { return !OriginalState; }
			set { OriginalState = !value; }
		}
		
		protected override void ProcessStateChanging (ScreensEnum from, ScreensEnum to)
		{
			
		}

		private Vector2 FromPosition { get { return Corrected ? originalPosition : correctedPosition; } }
		private Vector2 TargetPosition { get { return !Corrected ? originalPosition : correctedPosition; } }

		protected override object From { get { return FromPosition; } }
		protected override object Target { get { return TargetPosition; } }

		protected override void SetFrom ()
		{
			TargetElement.setPosition (FromPosition);
			// previousPosition is synced here so that the first animation step is measured from
			// the From position.
			previousPosition = TargetElement.rect.position - TargetElement.baseRect.position;
		}

		protected override void SetTarget ()
		{
			TargetElement.setPosition (TargetPosition);
		}
	}
}
