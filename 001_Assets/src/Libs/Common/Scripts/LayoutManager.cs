/*
 * Queues the click areas that want an event during a frame. After the iGUIRoot finishes drawing,
 * the event goes only to the frontmost area and the others are discarded. Areas sort by descending
 * layer, then by order, then by FullName, so index 0 is the frontmost candidate. AddEvent and
 * Message build a per-frame text log, and the previous frame's text is written to the Unity log
 * when a new frame begins.
 */
using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(iGUIRoot))]
    public sealed class LayoutManager : MonoBehaviour
    {
        private SortedList<Area, EventWrapper> elements = new SortedList<Area, EventWrapper>(new ClickAreaComparer());
        private string message;
        private int currentFrame = -1;

        public void QueueEvent(Area element, EventWrapper e)
        {
            // An area that compares equal to a queued one on layer, order and FullName is not
            // added again.
            if (elements.ContainsKey(element))
                return;
            elements.Add(element, e);
        }

        private void Start()
        {
            iGUIRoot root = GetComponent<iGUIRoot>();
            // Processing is tied to the root's after-draw callback, so the choice is made once the
            // root's draw pass is done.
            root.afterDrawCallback += OnAfterDraw;
        }

        private void OnAfterDraw(iGUIElement caller)
        {
            ProcessEvents();
        }

        private void ProcessEvents()
        {
            if (elements.Count == 0)
                return;

            Area element = elements.Keys[0];
            EventWrapper e = elements[element];
            element.ProcessEvent(e);
            elements.Clear();
        }

        private class ClickAreaComparer : IComparer<Area>
        {
            public int Compare(Area x, Area y)
            {
                int result = 0;
                // Swapping the arguments sorts in descending order: an area on layer 3 comes
                // before one on layer 1.
                result = CompareImpl(y, x);
                return result;
            }

            private int CompareImpl(Area x, Area y)
            {
                int result;
                if (x == null && y == null)
                        return 0;
                if (x == null)
                    return -1;
                if (y == null)
                    return 1;

                result = iGUIHelper.Layer(x).CompareTo(iGUIHelper.Layer(y));
                if (result != 0)
                    return result;
                result = x.order.CompareTo(y.order);
                if (result != 0)
                    return result;
                return x.FullName.CompareTo(y.FullName);
            }
        }

        public void AddEvent(Event e)
        {
            if (currentFrame != Time.frameCount)
            {
                if (!String.IsNullOrEmpty(message))
                    Debug.Log(message);
                currentFrame = Time.frameCount;
                // Only the first event of each frame is recorded; later calls in the same frame
                // change nothing.
                message = currentFrame + " " + e;
            }
        }

        public string Message
        {
            get { return message;  }
            set
            {
                if (String.IsNullOrEmpty(value))
                    return;
                if (currentFrame != Time.frameCount)
                {
                    if (!String.IsNullOrEmpty(message))
                        Debug.Log(message);
                    currentFrame = Time.frameCount;
                    // The first value in a new frame starts a header line, and each value is
                    // appended on its own indented line.
                    message = currentFrame + ":";
                }
                message +=  "\n  " + value;
            }
        }

        private void PrintEventLog()
        {
            if (String.IsNullOrEmpty(Message))
                return;
            if (currentFrame == Time.frameCount)
                return;
            Debug.Log(Message);
            message = String.Empty;
        }
    }
}
