/*
 * Animates a panel between an expanded and a minimized position. The Minimized flag is stored as
 * the animation's original state, and it selects which position is the start and which is the
 * target. Each tweened position is applied to the holder as a difference from the last applied
 * offset, so the holder moves by increments rather than being placed absolutely.
 */
using UnityEngine;
using iGUI;
using application.logic;

namespace ui.common
{
    using aux;
	
    public class Panel : Animatable
    {
        [SerializeField]
        private bool hideWhenMinimized;

        [SerializeField]
        private bool _minimized;

        [SerializeField]
        protected Vector2 expandedPosition;
        [SerializeField]
        protected Vector2 minimizedPosition;

        private Vector2 previousPosition;

        /// <summary>
        /// With hideWhenMinimized, the minimized state also counts as hidden.
        /// </summary>
        protected override bool HideInOriginalState
        {
            get
            {
                return hideWhenMinimized;
            }
        }

        protected override bool _originalState
        {
            get
            {
                return _minimized;
            }

            set
            {
                _minimized = value;
            }
        }

        public virtual bool Minimized
        {
            get
            {
                return OriginalState;
            }

            set
            {
                OriginalState = value;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // Names the method that receives each tweened position.
            onUpdateName = "updateHolderPosition";
        }

        protected Vector2 FromPosition
        {
            get
            {
                // Always the opposite end from TargetPosition: minimizing runs from expanded to
                // minimized, and expanding runs the other way.
                return !Minimized ? minimizedPosition : expandedPosition;
            }
        }

        protected Vector2 TargetPosition
        {
            get
            {
                return Minimized ? minimizedPosition : expandedPosition;
            }
        }

        protected override object From
        {
            get
            {
                return FromPosition;
            }
        }

        protected override object Target
        {
            get
            {
                return TargetPosition;
            }
        }

        protected override void SetFrom()
        {
            Holder.setPosition(FromPosition);
            // Records the holder's offset from its base rect after it is placed at the start, so
            // the first update moves it relative to that offset.
            previousPosition = Holder.rect.position - Holder.baseRect.position;
        }

        protected override void SetTarget()
        {
            Holder.setPosition(TargetPosition);
        }

        public void updateHolderPosition(Vector2 position)
        {
            // Example: with a previous offset of (0,0), a tweened (10,0) moves the holder by 10,
            // and a next value of (25,0) moves it by 15.
            Holder.updatePositionDiff(position - previousPosition, false);
            previousPosition = Holder.rect.position - Holder.baseRect.position;
        }

        /// <summary>
        /// Screen changes do not move the panel.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }
    }
}
