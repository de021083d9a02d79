/*
 * Collects the hotkey actions queued during a frame and, in LateUpdate, invokes only the one with
 * the highest Priority, then discards the rest. The list is sorted by a reversed priority
 * comparer, so index 0 always holds the winner. Each frame that has queued actions is also written
 * to the Unity log, listing every queued action.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ui.common
{
    public sealed class HotkeysController : MonoBehaviour
    {
        private SortedList<IHotKeyAction, EventWrapper> actions = new SortedList<IHotKeyAction, EventWrapper>(new HotKeyActionComparer());

        public void QueueAction(IHotKeyAction  action, EventWrapper e)
        {
            // Keys are compared by Priority alone, so a second action with the same priority as a
            // queued one is dropped.
            if (actions.ContainsKey(action))
                return;
            actions.Add(action, e);
        }

        public static HotkeysController Instance
        {
            get
            {
                return aux.Singleton<HotkeysController>.Instance;
            }
        }

        /// <summary>
        /// Only reads Instance and returns whatever aux.Singleton provides.
        /// </summary>
        public static HotkeysController Initialize()
        {
            return Instance;
        }

        private void LateUpdate()
        {
            ProcessEvents();
        }

        private void ProcessEvents()
        {
            if (actions.Count == 0)
                return;

            string str = "frame: " + Time.frameCount + ", activated elements: " + actions.Count + ", " + Event.current;
            for (int i = 0; i < actions.Count; i++)
            {
                IHotKeyAction element = actions.Keys[i];
                str +=  string.Format("\n    {1}: {0}", element, i == 0 ? " - IS ACTIVE" : " - will ignored");
            }
            Debug.Log(str);

            IHotKeyAction action = actions.Keys[0];
            EventWrapper e = actions[action];
            action.Invoke(e);
            actions.Clear();
        }

        private class HotKeyActionComparer : IComparer<IHotKeyAction>
        {
            public int Compare(IHotKeyAction x, IHotKeyAction y)
            {
                // The arguments are swapped so that higher priorities sort first, for example
                // priorities 1 and 5 are ordered as 5, 1.
                return CompareImpl(y, x);
            }

            private int CompareImpl(IHotKeyAction x, IHotKeyAction y)
            {
                if (x == null && y == null)
                    return 0;
                if (x == null)
                    return -1;
                if (y == null)
                    return 1;

                return x.Priority.CompareTo(y.Priority);
            }  
        }
    }



}
