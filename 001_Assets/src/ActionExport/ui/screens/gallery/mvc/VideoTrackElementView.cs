/*
 * Gallery image cell that shows a track's duration, e.g. 83500 ms as 00:01:23.
 */
using System;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
    public class VideoTrackElementView : ImageElementView
    {

        [SerializeField]
        private ui.common.Element durationElement;

        public override void Reset()
        {
            base.Reset();

            durationElement.Title = string.Empty;
        }

        public void Refresh(int duration)
        {
            // Milliseconds are truncated to whole seconds before formatting, so 83999 ms still
            // shows 00:01:23.
            TimeSpan time= TimeSpan.FromSeconds((int)(.001 * duration));
            durationElement.Title = string.Format("{0}", time);
        }
    }
}
