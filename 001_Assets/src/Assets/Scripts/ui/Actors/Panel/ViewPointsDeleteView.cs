/*
 * Bar shown while view points are being picked for deletion. Its cancel, pick-all and delete
 * buttons raise matching events, and IsVisible shows or hides the whole area.
 */
using System;
using ui.common;
using UnityEngine;

namespace ui.panel
{
    [RequireComponent(typeof(Area))]
    public sealed class ViewPointsDeleteView : MonoBehaviour
    {
        [SerializeField]
        private Area cancel;
        [SerializeField]
        private Area pickAll;
        [SerializeField]
        private Area delete;

        private Area Holder;

        public event Action OnCancel;
        public event Action OnPickAll;
        public event Action OnDelete;

        public bool IsVisible
        {
            get { return Holder.enabled; }
            set
            {
                // Skips setEnabled when the area is already in the requested state.
                if(IsVisible == value)
                    return;
                
                Holder.setEnabled(value);
            }
        }

        void Awake()
        {
            Holder = GetComponent<Area>();
        }

        void Start()
        {
            // Buttons are wired in Start, after Awake has cached the holder. Each forwarder does
            // nothing when no one is listening.
            cancel.clickCallback += FierOnCancel;
            pickAll.clickCallback += FierOnPickAll;
            delete.clickCallback += FierOnDelete;
        }

        void FierOnCancel()
        {
            if(OnCancel != null)
                OnCancel();
        }

        void FierOnPickAll()
        {
            if(OnPickAll != null)
                OnPickAll();
        }

        void FierOnDelete()
        {
            if(OnDelete != null)
                OnDelete();
        }
    }
}
