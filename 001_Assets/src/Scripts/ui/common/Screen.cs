/*
 * Slides a screen's iGUI holder between two positions: its expanded position, captured in Start,
 * and a minimized position chosen by AnimationType, either off-screen or in place. Setting
 * Minimized drives the Animatable base, which reads From and Target. SetFrom places the holder at
 * the start point, and updateHolderPosition then moves it by the change since the last offset.
 * Input is ignored globally from AnimationStarted until AnimationFinished.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace ui.common {
	public class Screen : Animatable {

		protected Vector2 expandedPosition;
		protected Vector2 minimizedPosition;

		/// <summary>
		/// Several names share one value. Every name equal to Medium + 1 matches no case in
		/// MinimizedPosition, so it animates in place. Immedeately equals None, so it skips the
		/// animation.
		/// </summary>
		public enum AnimationEnum {None, Up, Down, Left, Right, Slow, Medium,
			// names of the later version: a screen that comes in from the top (hides up), or from the bottom (hides down)
			FROM_TOP_TO_BOTTOM = Up, FROM_BOTTOM_TO_TOP = Down,
			// the galleries' names: the tracks gallery hides down or stays in place (centre); the screenshots' scale or fade in place
			DOWN = Down, CENTER = Medium + 1, SCALE = Medium + 1, FADE_IN_FADE_OUT = Medium + 1,
			// and a screen shown or hidden through its animation (in place), or at once
			Animated = Medium + 1, Immedeately = None}

		[SerializeField]
		private AnimationEnum _animationType;
		protected event Action<AnimationEnum, AnimationEnum> AnimationTypeChanged;

		private Vector2 previousPosition;

		public virtual bool Minimized {
			get {
				return OriginalState;
			}
			set {
				OriginalState = value;
			}
		}

		protected virtual IEnumerator MinimizeWithDelay(float delay) {
			yield return new WaitForSeconds(delay);
			// AnimationType is set to None only for this switch, so the minimize happens at once.
			// minimizedPosition is saved and restored because the AnimationTypeChanged handler
			// would otherwise recompute it as the holder's current position.
			var originalAnimationType = AnimationType;
			var offScreenPosition = minimizedPosition;
			AnimationType = AnimationEnum.None;
			minimizedPosition = offScreenPosition;
			Minimized = true;
			AnimationType = originalAnimationType;
		}

		protected override void Awake() {
			base.Awake();
			onUpdateName = "updateHolderPosition";
			AnimationStarted += 	(minimized)=>{ UIHelper.IgnoreInput = true; };
			AnimationFinished += 	(minimized)=>{ UIHelper.IgnoreInput = false; };
		}

		protected virtual void Start () {
			// The handler is only added here, so type changes made before Start do not update
			// minimizedPosition.
			AnimationTypeChanged +=(from, to) =>{ minimizedPosition = MinimizedPosition; };

			expandedPosition = Holder.positionAndSize.position;
			minimizedPosition = MinimizedPosition;
		}

		protected Vector2 FromPosition {
			get { return !Minimized ? minimizedPosition : expandedPosition; }
		}

		protected Vector2 TargetPosition {
			get { return Minimized ? minimizedPosition : expandedPosition; }
		}

		protected override object From {
			get { return FromPosition; }
		}

		protected override object Target {
			get { return TargetPosition; }
		}

		protected override void SetFrom() {
			Holder.setPosition(FromPosition);
			previousPosition = Holder.rect.position - Holder.baseRect.position;
		}

		protected override void SetTarget() {
			Holder.setPosition(TargetPosition);
		}

		protected Vector2 MinimizedPosition {
			get {
				// Example: for a 100-pixel-high holder, Up gives y = -100, which sits just above
				// the top edge. Down puts the holder's top at the bottom of the screen.
				switch(AnimationType) {
					case AnimationEnum.Up:    return new Vector2(Holder.rect.x, -Holder.rect.height);
					case AnimationEnum.Down:  return new Vector2(Holder.rect.x, UnityEngine.Screen.height);
					case AnimationEnum.Left:  return new Vector2(-Holder.rect.width, Holder.rect.y);
					case AnimationEnum.Right: return new Vector2(UnityEngine.Screen.width, Holder.rect.y);
					default:                  return Holder.rect.position;
				}
			}
		}

		protected AnimationEnum AnimationType {
			get { return _animationType; }
			set {
				if(_animationType == value)
					return;

				var from = _animationType;
				_animationType = value;

				if(AnimationTypeChanged != null)
					AnimationTypeChanged(from, _animationType);
			}
		}

		protected override void Animate() {
			if(AnimationType == AnimationEnum.None) {
				AnimationStart();
				AnimationEnd();
				return;
			}

			base.Animate();
		}

		public void updateHolderPosition(Vector2 position) {
			// previousPosition is an offset from baseRect, so each call applies only the change
			// since the previous call. Its name matches the string stored in onUpdateName, so the
			// two must stay in step.
			Holder.updatePositionDiff(position - previousPosition, false);
			previousPosition = Holder.rect.position - Holder.baseRect.position;
		}

		protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to) { }
	}
}//ns
