/*
 * Plays a texture sequence forwards and backwards forever, holding the first frame for
 * startPauseInterval and the last frame for endPauseInterval at each turn.
 */
using UnityEngine;
using System;

namespace ui.common
{
    public sealed class PingPongTextureAnimation : TextureAnimation
    {
        [SerializeField]
        private float startPauseInterval;
        [SerializeField]
        private float endPauseInterval;

        [NonSerialized]
        private int startPauseBuffer;
        [NonSerialized]
        private int endPauseBuffer;
        [NonSerialized]
        private int framesCount;

        protected override void Start()
        {
            // Half of each pause is added at its end of the range, because the ping-pong passes
            // through that end going out and coming back. Example: 1 s at 10 fps gives 5 frames,
            // held for 10 in total.
            startPauseBuffer = Convert.ToInt32(startPauseInterval * framesPerSecond * 0.5f);
            endPauseBuffer = Convert.ToInt32(endPauseInterval * framesPerSecond * 0.5f);
            framesCount = textures.Length + startPauseBuffer + endPauseBuffer;
            base.Start();
        }

        protected override int Index
        {
            get
            {
                // Example: 8 textures, 10 fps and 5-frame buffers give a range of 18. Values up to
                // 6 clamp to frame 0, values of 13 or more clamp to frame 7, and values in between
                // step through the frames.
                var current = Mathf.PingPong(Time.time * framesPerSecond, framesCount) - startPauseBuffer - 1;
                current = Mathf.Clamp(current, 0, textures.Length - 1);
                return Convert.ToInt32(current);
            }
        }
    }
}
