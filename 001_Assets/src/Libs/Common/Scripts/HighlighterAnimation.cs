/*
 * Flashes the sibling IHighlighter on and off for duration seconds, then restores it. The
 * component stays disabled until Active is set true, which resets both timers. Update then toggles
 * the highlight and switches the component off when time runs out.
 */
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(IHighlighter))]
    public class HighlighterAnimation : MonoBehaviour
    {
        public float duration = 5;
        public float frameRate = 4;

        private IHighlighter highlighter;
        public bool loop = false;
        private float flashTime = 0;
        private float totalTime = 0;

        private void Awake()
        {
            highlighter = GetComponent<IHighlighter>();
            // Starts idle, so only setting Active to true begins an animation.
            enabled = false;
        }

        public bool Active
        {
            get
            {
                return enabled;
            }
            set
            {
                if (enabled == value)
                    return;
                if (value)
                {
                    totalTime = duration;
                    // With frameRate 4 each state lasts 0.25 s, so a 5 s run toggles about 20
                    // times.
                    flashTime = 1/frameRate;
                }
                else
                {
                    highlighter.Restore();
                }
                enabled = value;
            }
        }

        private void Update()
        {
            if (flashTime < 0)
            {
                if (highlighter.Hightlighted) highlighter.Restore();
                else highlighter.HighLight();
                flashTime = 1/frameRate;
            }
            // Turning off here also calls Restore, so the highlight does not stay on after the run
            // ends.
            Active = totalTime > 0;
            flashTime -= Time.deltaTime;
            // With loop set the countdown is skipped, and flashing continues until Active is set
            // false.
            if (!loop)
                totalTime -= Time.deltaTime;
        }
    }
}
