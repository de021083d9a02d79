/*
 * Flipbook that sets an Element's background to one texture from a list. It updates each frame
 * while playing, visible and active. The frame comes from global time rather than from when Play
 * was called, so instances with the same rate stay in step.
 */
using UnityEngine;
using System.ComponentModel;
using iGUI;

namespace ui.common
{
    [RequireComponent(typeof(Element))]
    public class TextureAnimation : MonoBehaviour
    {
        [SerializeField]
        protected Texture2D[] textures;
        [SerializeField]
        protected float framesPerSecond = 24;

        [SerializeField]
        protected bool autoStart;
        [SerializeField]
        protected int currentIndex = 0;
        private Element holder;

        public void Play() {
            currentIndex = 0;
            Active = true;
        }

        public void Stop() {
            Active = false;
            currentIndex = 0;
        }

        [DefaultValue(false)]
        public bool Active { get; private set; }

        protected virtual void Awake() {
            holder = GetComponent<Element>();
        }

        protected virtual void Start() {
            if(autoStart)
                Play();
        }

        protected virtual void Update() {
            if(!Active || !iGUIHelper.IsVisible(holder) || !holder.Active) return;
            // setTexture runs only when the frame index changes, so the background is not
            // reassigned on every Update.
            var index = Index;
            if(currentIndex != index) {
                currentIndex = index;
                setTexture(currentIndex);
            }
        }

        private void setTexture(int index) {
            if(index < textures.Length)
                holder.Style.normal.background = textures[index];
        }

        protected virtual int Index {
            // Example: 24 fps, 4 textures and time 1.1 s give 26.4. That wraps to 2.4, and the
            // floor gives frame 2.
            get { return Mathf.FloorToInt(Mathf.Repeat(Time.time * framesPerSecond, textures.Length)); }
        }
    }
}
