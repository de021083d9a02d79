/*
 * Shows or hides a full-screen panel by sliding its first child between its starting position and
 * a spot just off screen. Minimized chooses the end state and arms the base PanelAnimation.
 * Animation start shows the Canvas and blocks UI input; the end unblocks input and hides the
 * Canvas if the panel was minimized. While enabled, the screen listens to state changes of the
 * FeaturesController singleton through the abstract ProcessStateChanging. AnimationType picks the
 * off-screen side, and None makes changes instant.
 */
using System;
using System.Collections;

using Launcher.Common.Analytics;

using UnityEngine;

namespace ui5
{
    [RequireComponent(typeof(Canvas))]
    public abstract class Screen5 : PanelAnimation
    {
        public enum AnimationEnum
        {
            None = 0,
            Up,
            Down,
            Left,
            Right
        }

        #region Fields

        /// <summary>
        /// Starts true, and Start sets it again, so a screen begins hidden.
        /// </summary>
        private bool _minimized = true;
        private Vector2 expandedPosition;
        private Vector2 minimizedPosition;
        [SerializeField]
        private AnimationEnum _animationType = AnimationEnum.None;

        #endregion

        #region Events
        protected abstract void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to);

        public event Action<bool> MinimizedWasChanged;
        #endregion

        #region Properties

        public bool Visible
        {
            get { return Canvas.enabled; }
            private set { Canvas.enabled = value; }
        }
        /// <summary>
        /// A real change arms the animation and raises MinimizedWasChanged with the new value;
        /// setting the same value does nothing.
        /// </summary>
        public bool Minimized
        {
            get { return this._minimized; }
            set
            {
                if (this._minimized == value)
                    return;

                this._minimized = value;
                this.AnimationState = AnimationStateEnum.ReadyToStart;
                if (this.MinimizedWasChanged != null)
                    this.MinimizedWasChanged(this._minimized);
            }
        }

        /// <summary>
        /// Places the panel one full screen width or height past the chosen edge and keeps the
        /// other axis. For Up on a 1080-pixel-high screen that gives (x, 1080). None keeps the
        /// current position.
        /// </summary>
        protected Vector2 MinimizedPosition
        {
            get
            {
                switch (this.AnimationType)
                {
                    case AnimationEnum.Up:
                        return new Vector2(this.Element.anchoredPosition.x, Screen.height);
                    case AnimationEnum.Down:
                        return new Vector2(this.Element.anchoredPosition.x, -Screen.height);
                    case AnimationEnum.Left:
                        return new Vector2(-Screen.width, this.Element.anchoredPosition.y);
                    case AnimationEnum.Right:
                        return new Vector2(Screen.width, this.Element.anchoredPosition.y);
                    default:
                        return this.Element.anchoredPosition;
                }
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // The first child is the element that moves; the object with the Canvas stays in
            // place.
            this.Element = this.transform.GetChild(0) as RectTransform;

            // Keeps the cached off-screen position in step when the animation direction changes at
            // run time.
            AnimationTypeChanged += (from, to) => { this.minimizedPosition = this.MinimizedPosition; };
        }

        protected virtual void Start()
        {
            // The position the child has at Start counts as the expanded position.
            this.expandedPosition = this.Element.anchoredPosition;
            this.minimizedPosition = this.MinimizedPosition;
            // The serialized type is kept so subclasses can restore it after changing
            // AnimationType.
            this.InitialAnimationType = this._animationType;
            this.Visible = false;
            // Set directly, not through Minimized, so start-up arms no animation and raises no
            // event.
            this._minimized = !this.Visible;
            this.PixelPerfect = this.Visible;
        }

        protected virtual void OnEnable()
        {
            aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        protected virtual void OnDisable()
        {
            // Unsubscribes only while the FeaturesController instance still exists.
            if (aux.Singleton<application.logic.FeaturesController>.Instance != null)
            {
                aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged -= ProcessStateChanging;
            }
        }

        public override void Reset()
        {
            base.Reset();

            // Each call adds another pair of handlers to these events.
            AnimationStarted += delegate
            {
                UIHelper.IgnoreInput = true;
                this.Visible = true;
            };

            AnimationFinished += delegate
            {
                UIHelper.IgnoreInput = false;

                if (this.Minimized)
                {
                    this.Visible = false;
                }
            };
        }

        /// <summary>
        /// Always the opposite end of TargetPosition, so each run starts where the other state
        /// ends.
        /// </summary>
        protected override Vector2 FromPosition
        {
            get { return !this.Minimized ? this.minimizedPosition : this.expandedPosition; }
        }

        protected override Vector2 TargetPosition
        {
            get { return this.Minimized ? this.minimizedPosition : this.expandedPosition; }
        }
        #endregion

        #region Animation
        protected AnimationEnum InitialAnimationType { get; private set; }
        protected event Action<AnimationEnum, AnimationEnum> AnimationTypeChanged;

        protected AnimationEnum AnimationType
        {
            get
            {
                return this._animationType;
            }
            set
            {
                if (this._animationType == value)
                    return;

                var from = this._animationType;
                this._animationType = value;
                if (this.AnimationTypeChanged != null)
                    this.AnimationTypeChanged(from, this._animationType);
            }
        }

        protected override void Animate()
        {
            // With no direction there is no tween: the start and end steps run back to back, so
            // visibility and input blocking reach their final state in the same call.
            if (this.AnimationType == AnimationEnum.None)
            {
                   this.AnimationStart();
                   this.AnimationEnd();
            }
            else
            {
                base.Animate();
            }
        }

        protected virtual IEnumerator MinimizeWithDelay(float delay)
        {
            yield return new WaitForSeconds(delay);

            // Turns the animation off for this one change so the screen hides at once, then
            // restores the previous direction.
            var originalAnimationType = this.AnimationType;
            this.AnimationType = AnimationEnum.None;
            this.Minimized = true;
            this.AnimationType = originalAnimationType;
        }
        #endregion
    }
}
