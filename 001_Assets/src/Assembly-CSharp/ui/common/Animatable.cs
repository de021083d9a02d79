/*
 * Runs a two-state animation for an iGUI element through iTweeniGUI. Setting OriginalState starts
 * a tween from the subclass's From value to its Target value. The tween then calls back the
 * methods named in onAnimationStartName and onAnimationEndName, which apply SetFrom or SetTarget,
 * switch visibility and raise AnimationStarted and AnimationFinished. Subclasses supply the values
 * and react to screen changes in ProcessStateChanging, which stays subscribed to
 * FeaturesController only while the component is enabled. Awake must run before Visible is used,
 * because Visible reads the cached Holder.
 */
using aux;
using UnityEngine;
using iGUI;
using System;
using System.Collections;
using application.logic;
using System.ComponentModel;

namespace ui.common
{
    [RequireComponent(typeof(iGUIElement))]
    public abstract class Animatable : MonoBehaviour
    {
        public event Action<bool> OriginalStateChanged;
        public event Action<bool> AnimationStarted;
        public event Action<bool> AnimationFinished;

        protected const float defaultAnimationTime = 0.25f;

        /// <summary>
        /// These method names are handed to iTweeniGUI as callbacks, so they must keep matching
        /// AnimationStart and AnimationEnd below, or the start and end handling never runs.
        /// </summary>
        protected string onAnimationStartName = "AnimationStart";
        protected string onAnimationEndName = "AnimationEnd";
        /// <summary>
        /// This stays null unless a subclass assigns a method name, so by default there is no
        /// per-frame update callback.
        /// </summary>
        protected string onUpdateName;

        protected float animationTime = defaultAnimationTime;
        protected iTweeniGUI.EaseType easeType = iTweeniGUI.EaseType.easeInOutQuad;

        /// <summary>
        /// When this is true, the element is hidden while in the original state and shown for as
        /// long as any animation runs.
        /// </summary>
        protected virtual bool HideInOriginalState
        {
            get
            {
                return true;
            }
        }

        public virtual bool Visible
        {
            get
            {
                return Holder.enabled;
            }
            set
            {
                if (Holder.enabled == value)
                {
                    return;
                }
                Holder.setEnabled(value);
            }
        }

        public iGUIElement Holder { get; protected set; }
        protected abstract void ProcessStateChanging(ScreensEnum from, ScreensEnum to);

        #region MonoBehaviour

        protected virtual void Awake()
        {
            Holder = GetComponent<iGUIElement>();
            // With hiding on, the original state is the inverse of the element's enabled flag, so
            // an element that starts disabled counts as already being in its original, hidden
            // state.
            if (HideInOriginalState)
            {
                _originalState = !Visible;
            }
        }

        protected virtual void OnEnable()
        {
            // The handler is removed again in OnDisable, so a disabled component ignores screen
            // changes; the null check there covers a singleton that no longer exists.
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        protected virtual void OnDisable()
        {
            if (Singleton<FeaturesController>.Instance != null)
            {
                Singleton<FeaturesController>.Instance.CurrentStateChanged -= ProcessStateChanging;
            }
        }

        #endregion

        #region Public variables

        public bool IsInTheProcessOfAnimation { get; private set; }
        [DefaultValue(false)]
        protected virtual bool _originalState { get; set; }

        public bool OriginalState
        {
            get
            {
                return _originalState;
            }
            set
            {
                if (_originalState == value)
                {
                    return;
                }
                // An interrupted transition is finished first: AnimationEnd applies SetTarget and
                // fires AnimationFinished before the new state is stored and a new tween starts.
                if (IsInTheProcessOfAnimation)
                {
                    AnimationEnd();
                }
                _originalState = value;
                Animate();
                if (OriginalStateChanged != null)
                {
                    OriginalStateChanged(_originalState);
                }
            }
        }

        #endregion

        /// <summary>
        /// Clears every subscriber of the three events and forces the original state to true,
        /// without animating and without changing visibility.
        /// </summary>
        public virtual void Reset()
        {
            _originalState = true;
            IsInTheProcessOfAnimation = false;
            AnimationStarted = null;
            AnimationFinished = null;
            OriginalStateChanged = null;
        }

        protected virtual void Animate()
        {
            // Unity's overloaded equality makes a destroyed component compare equal to null, so no
            // tween is started on a destroyed object.
            if (this == null)
            {
                return;
            }
            iTweeniGUI.ValueTo(gameObject, AnimationArguments);
        }

        protected virtual void AnimationStart()
        {
            SetFrom();
            IsInTheProcessOfAnimation = true;
            if (HideInOriginalState)
            {
                Visible = true;
            }
            if (AnimationStarted != null)
            {
                AnimationStarted(OriginalState);
            }
        }

        protected virtual void AnimationEnd()
        {
            SetTarget();
            IsInTheProcessOfAnimation = false;
            // Only a return to the original state hides the element; any other transition leaves
            // it visible as AnimationStart set it.
            if (HideInOriginalState && OriginalState)
            {
                Visible = false;
            }
            if (AnimationFinished != null)
            {
                AnimationFinished(OriginalState);
            }
        }

        /// <summary>
        /// Writes _originalState directly because the property setter would start a new tween; it
        /// then sets visibility for the flipped state and snaps to Target.
        /// </summary>
        protected virtual void AbortAnimation()
        {
            if (!IsInTheProcessOfAnimation)
            {
                return;
            }
            iTweeniGUI.Stop(gameObject);
            IsInTheProcessOfAnimation = false;
            _originalState = !_originalState;
            if (HideInOriginalState)
            {
                Visible = !OriginalState;
            }
            SetTarget();
        }

        protected virtual Hashtable AnimationArguments
        {
            get
            {
                // With ignoretimescale the tween runs in real time, so it still plays while
                // Time.timeScale is zero.
                return iTweeniGUI.Hash(
                    "from", From,
                    "to", Target,
                    "time", animationTime,
                    "ignoretimescale", true,
                    "onstart", onAnimationStartName,
                    "onUpdate", onUpdateName,
                    "oncomplete", onAnimationEndName,
                    "easetype", easeType
                );
            }
        }

        protected abstract object From { get; }
        protected abstract object Target { get; }

        protected abstract void SetFrom();
        protected abstract void SetTarget();
    }
}
