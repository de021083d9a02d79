/*
 * Base for iTween-driven value animations with a small state machine. Setting AnimationState to
 * ReadyToStart aborts any running tween and starts a new one. iTween then calls the methods named
 * in the argument hash on this game object: AnimationStart sets InProgress, the update method
 * receives the interpolated values, and AnimationEnd returns the state to Idle. Subclasses supply
 * the From and Target values and snap to either end.
 */
using UnityEngine;
using System;
using System.Collections;

namespace ui5
{
	public abstract class Animatable5 : MonoBehaviour
	{
		public enum AnimationStateEnum
		{
			Idle = 0,
			ReadyToStart = 1,
			InProgress = 2,
		}

		protected string onUpdateName;
		protected float animationTime;
		protected iTween.LoopType loopType;

		protected string onAnimationStartName = "AnimationStart";
		protected string onAnimationEndName = "AnimationEnd";
		protected float defaultAnimationTime = 0.25f;
		protected iTween.EaseType easeType = iTween.EaseType.easeInOutQuad;

		protected Animatable5() : base(){}

		public event Action AnimationStarted;
		public event Action AnimationFinished;
		public event Action<AnimationStateEnum, AnimationStateEnum> AnimationStateWasChanged;

		protected abstract object From { get; }
		protected abstract object Target { get; }

		protected abstract void SetFrom();
		protected abstract void SetTarget();

		protected virtual void Awake()
		{
			animationTime = defaultAnimationTime;
			Reset();
		}

		/// <summary>
		/// Changes state without raising AnimationStateWasChanged or starting anything.
		/// </summary>
		protected AnimationStateEnum AnimationStateSilent { get; set; }

		public AnimationStateEnum AnimationState
		{
			get
			{
				return AnimationStateSilent;
			}
			set
			{
				// Example: with InProgress and a new ReadyToStart request, AbortAnimation ends the
				// tween first, which raises InProgress to Idle. The change is then raised as Idle
				// to ReadyToStart, and Animate restarts the tween.
				if ( AnimationStateSilent == value)
				{
					return;
				}

				if ( value == AnimationStateEnum.ReadyToStart)
				{
					AbortAnimation();
				}

				AnimationStateEnum previousState = AnimationStateSilent;
				AnimationStateSilent = value;

				if ( AnimationStateWasChanged != null)
				{
					AnimationStateWasChanged( previousState, AnimationStateSilent);
				}

				if ( AnimationStateSilent == AnimationStateEnum.ReadyToStart)
				{
					AbortAnimation();
					Animate();
				}
			}
		}

		public bool IsInTheProcessOfAnimation
		{
			get
			{
				return AnimationStateSilent == AnimationStateEnum.InProgress;
			}
		}

		/// <summary>
		/// Clears the state and every event subscriber. Awake calls this, so handlers attached
		/// before Awake are dropped, and subclasses must re-add their own handlers after
		/// base.Reset.
		/// </summary>
		public virtual void Reset()
		{
			AnimationStateSilent = AnimationStateEnum.Idle;
			AnimationStarted = null;
			AnimationFinished = null;
			AnimationStateWasChanged = null;
		}

		protected virtual void Animate()
		{
			// Unity's overloaded equality reports a destroyed component as null, so nothing runs
			// on it.
			if ( this == null)
			{
				return;
			}

			// A zero duration runs start and end synchronously without creating a tween.
			if ( Mathf.Approximately( animationTime, 0f))
			{
				AnimationStart();
				AnimationEnd();
				return;
			}

			iTween.ValueTo( gameObject, AnimationArguments);
		}

		protected virtual void AnimationStart()
		{
			SetFrom();
			AnimationState = AnimationStateEnum.InProgress;

			if ( AnimationStarted != null)
			{
				AnimationStarted();
			}
		}

		protected virtual void AnimationEnd()
		{
			SetTarget();
			AnimationState = AnimationStateEnum.Idle;

			if ( AnimationFinished != null)
			{
				AnimationFinished();
			}
		}

		/// <summary>
		/// Stopping the tween skips iTween's completion callback, so AnimationEnd is called
		/// directly to snap to the target and return to Idle.
		/// </summary>
		protected virtual bool AbortAnimation()
		{
			if ( !IsInTheProcessOfAnimation)
			{
				return false;
			}

			iTween.Stop( gameObject);
			AnimationEnd();
			return true;
		}

		/// <summary>
		/// The callbacks are passed as method names that iTween invokes on this game object, and
		/// timescale is ignored, so animations still run while the game is paused.
		/// </summary>
		protected virtual Hashtable AnimationArguments
		{
			get
			{
				return iTween.Hash(
					"from", From,
					"to", Target,
					"time", animationTime,
					"ignoretimescale", true,
					"onstart", onAnimationStartName,
					"onUpdate", onUpdateName,
					"oncomplete", onAnimationEndName,
					"easetype", easeType,
					"loopType", loopType);
			}
		}
	}
}
