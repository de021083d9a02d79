/*
 * Tweens the selector's Element from where it is now to a given anchored position through the base
 * PanelAnimation. With instantly set the time is zero; otherwise it is defaultAnimationTime.
 */
using UnityEngine;

namespace ui5
{
    // horizontal scrolling animation for the tab selector
    public sealed class TabSelectorAnimation:PanelAnimation
    {
        #region [#INITIALIZE]
        protected override void Awake()
        {
            base.Awake();
        }
        #endregion

        #region [ANIMATION]
        public void AnimateTo(Vector2 position, bool instantly)
        {
              this.animationTime = instantly ? 0.0f : this.defaultAnimationTime;
              FromPosition = Element.anchoredPosition;
              TargetPosition = position;
              AnimationState = AnimationStateEnum.ReadyToStart;
        }
        #endregion
    }
} // namespace ui5
