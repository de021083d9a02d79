/*
 * Wraps the ToggleButton on the same object as a radio group entry. It exposes the button's title
 * and on-state, forwards title changes as OnTitleWasChanged, and turns clicks into OnAction
 * carrying this item. Awake binds the button, and Start then hooks the click, so Holder is ready
 * before any click arrives.
 */
using UnityEngine;
using System;

namespace ui.common
{
    [RequireComponent(typeof(ToggleButton))]
    public class RadioGroupItem : MonoBehaviour
    {
        public event Action<string> OnTitleWasChanged;
        public event Action<RadioGroupItem> OnAction;

        /// <summary>
        /// Defaults to -1, the same value RadioGroup reports when nothing is selected.
        /// </summary>
        [SerializeField]
        private int _index = -1;

        public ToggleButton holder { get; private set; }

        public virtual float ItemHeight
        {
            get
            {
                return holder.rect.height;
            }
        }

        public int Id
        {
            get
            {
                return _index;
            }

            set
            {
                _index = value;
            }
        }

        public string Title
        {
            get
            {
                return holder.Title;
            }

            set
            {
                holder.Title = value;
            }
        }

        protected virtual void Awake()
        {
            holder = GetComponent<ToggleButton>();

            holder.TitleChanged += value =>
                {
                    if (OnTitleWasChanged != null)
                    {
                        OnTitleWasChanged(value);
                    }
                };
        }

        protected virtual void Start()
        {
            holder.clickCallback += Action;
        }

        public bool Selected
        {
            get
            {
                return holder.IsOn;
            }

            set
            {
                // Sets the toggle directly without raising OnAction, so changing the selection
                // from code does not loop back into the group's click handling.
                if (Selected == value)
                {
                    return;
                }

                if (value)
                {
                    holder.On();
                }
                else
                {
                    holder.Off();
                }
            }
        }

        /// <summary>
        /// Virtual, so subclasses can change what a click reports.
        /// </summary>
        protected virtual void Action()
        {
            if (OnAction != null)
            {
                OnAction(this);
            }
        }
    }
}
