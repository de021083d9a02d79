/*
 * Runs work on Unity's main thread that was queued from other threads. Callers put actions or
 * enumerators into auxiliary queues under a lock. Each LateUpdate drains the current queue and
 * then swaps the auxiliary queue in, so anything queued during one frame runs in the next frame's
 * LateUpdate. Invoke and Invoke2 block the caller with Sleep(0) polling until the main thread
 * reports completion. They must therefore be called off the main thread, or the wait never ends.
 */
using UnityEngine;

using System;
using System.Collections.Generic;

public class UnityDispatcher : MonoBehaviour
{
    static object actionsLocker = new object();
    static Queue<Action> actionsQueue = new Queue<Action>();
    /// <summary>
    /// BeginInvoke writes only here. LateUpdate promotes this queue to actionsQueue after draining,
    /// so each queued action is delayed by at least one swap.
    /// </summary>
    static Queue<Action> actionsQueueAux = new Queue<Action>();

    static object coroutineLocker = new object();
    static Queue<System.Collections.IEnumerator> coroutineQueue = new Queue<System.Collections.IEnumerator>();
    static Queue<System.Collections.IEnumerator> coroutineQueueAux = new Queue<System.Collections.IEnumerator>();

    public static void BeginInvoke(Action action)
    {
        lock (actionsLocker)
        {
            actionsQueueAux.Enqueue(action);
        }
    }

    /// <summary>
    /// The flag is captured by the lambda. It turns true only after the action has run inside
    /// LateUpdate.
    /// </summary>
    public static void Invoke(Action action)
    {
        bool done = false;

        BeginInvoke(() =>
            {
                action();
                done = true;
            });

        while (!done)
        {
            System.Threading.Thread.Sleep(0);
        }
    }

    //--- Coroutine support ---

    static readonly IDictionary<System.Collections.IEnumerator, bool> _actionsInProgreess = new Dictionary<System.Collections.IEnumerator, bool>();
    static IDictionary<System.Collections.IEnumerator, bool> ActionsInProgreess
    {
        get
        {
            lock (coroutineLocker)
            {
                return _actionsInProgreess;
            }
        }
    }

    public static void BeginInvoke(System.Collections.IEnumerator action)
    {
        lock (coroutineLocker)
        {
            coroutineQueueAux.Enqueue(action);
        }
    }

    /// <summary>
    /// The factory runs on the calling thread. Only the resulting enumerator is stepped on the main
    /// thread. Completion is detected through the dictionary entry that Coroutine flips to true,
    /// and that entry is never removed.
    /// </summary>
    public static void Invoke2(System.Func<System.Collections.IEnumerator> action)
    {
        var c = action();

        BeginInvoke(c);

        bool done = false;

        while (true)
        {
            lock (coroutineLocker)
            {
                if (ActionsInProgreess.TryGetValue(c, out done) && done)
                {
                    break;
                }
            }

            System.Threading.Thread.Sleep(0);
        }
    }

    /// <summary>
    /// The entry is set to false when the coroutine starts and to true once MoveNext returns false.
    /// Invoke2 relies on both steps.
    /// </summary>
    System.Collections.IEnumerator Coroutine(System.Collections.IEnumerator enumerator)
    {
        lock (coroutineLocker)
        {
            ActionsInProgreess[enumerator] = false;
        }

        while (enumerator.MoveNext())
        {
            yield return enumerator.Current;
        }

        lock (coroutineLocker)
        {
            ActionsInProgreess[enumerator] = true;
        }
    }

    void LateUpdate()
    {
        lock (actionsLocker)
        {
            while (actionsQueue.Count != 0)
            {
                Action act = actionsQueue.Dequeue();

                // Null actions are skipped rather than throwing.
                if (act != null)
                {
                    act();
                }
            }

            // Actions queued during the drain, including from inside an action, went to the old
            // auxiliary queue and run on the next LateUpdate.
            actionsQueue = actionsQueueAux;
            actionsQueueAux = new Queue<Action>();
        }

        lock (coroutineLocker)
        {
            while (coroutineQueue.Count != 0)
            {
                var cor = coroutineQueue.Dequeue();

                if (cor != null)
                {
                    StartCoroutine(Coroutine(cor));
                }
            }

            coroutineQueue = coroutineQueueAux;
            coroutineQueueAux = new Queue<System.Collections.IEnumerator>();
        }
    }
}
