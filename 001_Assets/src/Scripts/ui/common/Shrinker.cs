/*
 * Area whose Resize, called by ShrinkHorizontalGroup, sets its holder's size but never below
 * minimalSize.
 */
using UnityEngine;
using iGUI;

namespace ui.common 
{
    public class Shrinker : AreaController
    {
        [SerializeField]
        public Vector2 minimalSize = new Vector2();

        public void Resize(Vector2 size) {
            if(Holder == null)
                return;

            // Example: minimalSize (120, 40) and a request of (90, 50) give (120, 50). The rect is
            // refreshed only if a side actually changed.
            size.x = Mathf.Max(minimalSize.x, size.x);
            size.y = Mathf.Max(minimalSize.y, size.y);
            bool shouldRefreshRect = false;

            if(!Mathf.Approximately(Holder.positionAndSize.width, size.x)) {
                Holder.positionAndSize.width = size.x;
                shouldRefreshRect = true;
            }
            if(!Mathf.Approximately(Holder.positionAndSize.height, size.y)) {
                Holder.positionAndSize.height = size.y;
                shouldRefreshRect = true;
            }

            if(shouldRefreshRect)
                Holder.refreshRectSelf();
        }
    }
}//ui.common
