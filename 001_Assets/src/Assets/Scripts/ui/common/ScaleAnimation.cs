/*
 * Tweens an element's scale between fully visible (1) and hidden (0). When the original state is
 * false, From is 0 and Target is 1, so the element grows. When it is true, the ends swap and the
 * element shrinks. Reset returns to the false state at full scale.
 */
using UnityEngine;
using System.Linq;
using application.logic;

namespace ui.common
{
    public class ScaleAnimation : Animatable
    {
        protected float visibleScale;

        protected float hidedScale;

        protected float FromScale
        {
            get
            {
                return visibleScale;
            }
        }

        protected float TargetScale
        {
            get
            {
                return hidedScale;
            }
        }

        protected override object From
        {
            get
            {
                return !OriginalState ? hidedScale : visibleScale;
            }
        }

        protected override object Target
        {
            get
            {
                return OriginalState ? hidedScale : visibleScale;
            }
        }

        protected override bool HideInOriginalState
        {
            get
            {
                return false;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // Names the holder method that receives each tweened scale.
            onUpdateName = "setScale";
            easeType = iTweeniGUI.EaseType.easeInOutQuad;
            visibleScale = 1f;
            hidedScale = 0f;

            _originalState = false;
        }

        protected override void SetFrom()
        {
            // From and Target are boxed floats and are unboxed here.
            Holder.setScale((float)From);
        }

        protected override void SetTarget()
        {
            Holder.setScale((float)Target);
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }

        public override void Reset()
        {
            base.Reset();
            // Returns to the non-hidden state and shows the element at full scale right away,
            // without a tween.
            _originalState = false;
            Holder.setScale(visibleScale);
        }
    }
}
