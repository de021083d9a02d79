/*
 * Hosts one PanelChild at a time inside childHolder. A child is reparented into the holder when
 * assigned and returned to its previous parent when it leaves. Assigning Child swaps children,
 * raises ChildChanged, and then makes the panel visible exactly when a child is present. The
 * panel's minimize and open state is mirrored onto the child through OriginalStateChanged, and
 * loading another project drops the child.
 */
using UnityEngine;
using ui.common;
using System;
using aux;
using vib;
using iGUI;

namespace ui.screens
{
    public abstract class ChildHolderPanel : Panel
    {
        [SerializeField]
        private iGUIElement childHolder = default(iGUIElement);

        private Transform parentBackup;

        public event Action<PanelChild, PanelChild> ChildChanged;

        #region MonoBehaviour

        protected virtual void Start()
        {
            OriginalStateChanged += ToggleState;
            Singleton<ProjectOpener>.Instance.LoadedProjectChanged += (Project project) =>
            {
                Child = null;
            };
        }

        #endregion

        private PanelChild _child;

        public override bool Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                // Showing the panel clears Minimized and hiding it sets Minimized, before the base
                // class toggles the element.
                Minimized = !value;
                base.Visible = value;
            }
        }

        public PanelChild Child
        {
            get
            {
                return _child;
            }
            set
            {
                // This action is given to an ActionDisposer for the using block below, so the
                // visibility update is tied to leaving that block, including the early return for
                // an unchanged child.
                Action finalAction = () =>
                {
                    Visible = _child != null;
                };
                using (new ActionDisposer(finalAction))
                {
                    if (_child == value)
                    {
                        return;
                    }
                    if (_child != null)
                    {
                        _child.Closed -= CloseChild;
                        _child.Parent = parentBackup;
                        _child.Hide();
                    }

                    PanelChild oldChild = _child;
                    _child = value;
                    if (_child != null)
                    {
                        // Only one previous parent is remembered, and it is the one the next
                        // replacement restores.
                        parentBackup = _child.Parent;
                        _child.Parent = childHolder.transform;

                        _child.Closed += CloseChild;

                        // Lays out again before showing the child. The child opens only if the
                        // panel is not minimized; otherwise ToggleState opens it once the panel is
                        // restored.
                        Holder.refreshRect();
                        _child.Visible = true;
                        if (!Minimized)
                        {
                            _child.Open();
                        }
                    }

                    if (ChildChanged != null)
                    {
                        ChildChanged(oldChild, _child);
                    }
                }
            }
        }

        /// <summary>
        /// When the child asks to close, an open panel first sets Minimized and drops the child
        /// only after the next AnimationFinished; an already minimized panel drops it at once.
        /// </summary>
        private void CloseChild()
        {
            if (!Minimized)
            {
                AnimationFinished += OnAnimationFinished;
                Minimized = true;
            }
            else
            {
                Child = null;
            }
        }

        private void OnAnimationFinished(bool visible)
        {
            // Unsubscribes itself so that it runs only once per close.
            AnimationFinished -= OnAnimationFinished;
            Child = null;
        }

        protected virtual void ToggleState(bool minimized)
        {
            if (Child == null)
            {
                return;
            }
            if (minimized)
            {
                Child.Minimize();
            }
            else
            {
                Child.Open();
            }
        }
    }
}
