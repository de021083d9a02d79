/*
 * Slides two tab screens sideways together. The incoming screen moves from one screen width off to
 * 0, and the outgoing one moves the same distance out the other side. Animate records the new
 * screen, moves the old one into the outgoing slot and arms the base PanelAnimation. SetFrom puts
 * both holders under Element at their start positions, updateElements moves them on each step, and
 * SetTarget places them at the end and returns the outgoing holder to its original parent.
 * Lifecycle calls go to both screens around an animation, but the public Element methods reach
 * only the incoming screen.
 */
using UnityEngine;

namespace ui5
{
    // horizontal scrolling animation for ITabScreen components
    public sealed class TabScreenAnimation:PanelAnimation
    {
        #region Data
        public enum AnimationEnum
        {
            LeftToRight,
            RightToLeft
        }

        /// <summary>
        /// Parents recorded before the holders move under Element, so the outgoing holder can be
        /// returned when the animation ends.
        /// </summary>
        Transform toHideOriginalParent;
        Transform toShowOriginalParent;
        AnimationEnum animationType;

        ITabScreen toShowElement;
        ITabScreen toHideElement;
        #endregion

        #region Initialize
        protected override void Awake()
        {
            base.Awake();
            // Points the base class's onUpdateName at updateElements, which positions both screens
            // from the interpolated position.
            this.onUpdateName = "updateElements";
        }
        #endregion

        #region Screen lifecycle
        public void ElementWillAppear()
        {
            this.toShowElement.ViewWillAppear();
        }

        public void ElementDidAppear()
        {
            this.toShowElement.ViewDidAppear();
        }

        public void ElementWillDisappear()
        {
            this.toShowElement.ViewWillDisappear();
        }

        public void ElementDidDisappear()
        {
            this.toShowElement.ViewDidDisappear();
        }

        private void WillAppear()
        {
            this.toShowElement.ViewWillAppear();

            if (toHideElement != null)
                this.toHideElement.ViewWillDisappear();
        }

        private void DidAppear()
        {
            this.toShowElement.ViewDidAppear();

            if (toHideElement != null)
                this.toHideElement.ViewDidDisappear();
        }
        #endregion

        #region Base overrides
        public override void Reset()
        {
            base.Reset();
          // Each call adds another pair of handlers to these events.
          AnimationStarted += WillAppear;
          AnimationFinished += DidAppear;
        }

        #region Animation
        void Set(ITabScreen element)
        {
            // A running animation is stopped before the screens are swapped.
            if(AnimationState == AnimationStateEnum.InProgress)
                AbortAnimation();

            if(this.toShowElement == element)
                return;

            // The previous screen's parent was recorded when that screen came in, before SetFrom
            // moved it, so it is still its original parent.
            toHideOriginalParent = toShowOriginalParent;

            toHideElement  = toShowElement;
            toShowElement  = element;
            toShowOriginalParent = toShowElement.Holder.parent;
        }
            
        public void Animate(ITabScreen element, AnimationEnum animationType, bool instantly)
        {
             Set(element);   
             this.animationType = animationType;
             // Zero time makes the slide finish at once.
             animationTime = instantly ? 0.0f : this.defaultAnimationTime;
             AnimationState = AnimationStateEnum.ReadyToStart;
        }
     
        protected override Vector2 FromPosition
        {
            // LeftToRight starts the incoming screen one width to the left (x -1) and RightToLeft
            // one width to the right (x 1).
            get { return animationType == AnimationEnum.LeftToRight ? Vector2.left : Vector2.right; }
        }

        protected override Vector2 TargetPosition
        {
            get { return Vector2.zero;}
        }

        protected override void SetFrom()
        {
             // show element
             this.toShowElement.Holder.SetParent(this.Element, false);
             var pos1 = this.toShowElement.Holder.anchoredPosition;
             // The unit direction is scaled by the screen width in pixels; LeftToRight on a
             // 1920-wide screen starts at -1920.
             pos1.x = this.FromPosition.x * Screen.width;
             this.toShowElement.Holder.anchoredPosition = pos1;
             
             // hide element
             if (this.toHideElement != null)
             {
                 this.toHideElement.Holder.SetParent(this.Element, false);
                 var pos2 = this.toHideElement.Holder.anchoredPosition;
                 pos2.x = this.TargetPosition.x;
                 this.toHideElement.Holder.anchoredPosition = pos2;
             }
        }

        protected override void SetTarget()
        {
             // show element
             var pos1 = this.toShowElement.Holder.anchoredPosition;
             pos1.x = this.TargetPosition.x;
             this.toShowElement.Holder.anchoredPosition = pos1;
             // hide element
             if (this.toHideElement != null)
             {
                 var pos2 = this.toHideElement.Holder.anchoredPosition;
                 // For LeftToRight the outgoing screen ends at +1 width, on the side opposite to
                 // where the new one came from.
                 pos2.x = -this.FromPosition.x*Screen.width;
                 this.toHideElement.Holder.anchoredPosition = pos2;
                 this.toHideElement.Holder.SetParent(this.toHideOriginalParent, false);
             }
        }
                     
        public void updateElements(Vector2 position)
        {
            // show element
            var pos1 = this.toShowElement.Holder.anchoredPosition;
            pos1.x = position.x * Screen.width;
            this.toShowElement.Holder.anchoredPosition = pos1;
            
            // hide element
           if (this.toHideElement != null)
           {
               var pos2 = this.toHideElement.Holder.anchoredPosition; 
               // The outgoing screen stays one full width ahead of the incoming one. For
               // LeftToRight at x -0.5 the new screen is at -0.5W and the old one at 0.5W.
               pos2.x = (position.x - this.FromPosition.x)*Screen.width;
               this.toHideElement.Holder.anchoredPosition = pos2;
           }
        }
        #endregion
        #endregion
    }
} // namespace ui5
