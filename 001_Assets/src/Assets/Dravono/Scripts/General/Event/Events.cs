/*
 * Static front end of the event bus. Subscribe and Unsubscribe forward to the per-type lists kept
 * in EventBase. CallSync dispatches at once, while Call only queues the event until the next
 * Update. Update has to be driven regularly by an outside caller; without it, queued events are
 * never delivered.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;

/// <summary>
/// Base class, using Observer patten to send and handle messages
/// </summary>
public class Events
{
    #region Event System related methods

    /// <summary>
    /// Delegate, made in order to omit the necessity to pass event as parameter
    /// </summary>
    /// <typeparam name="T">Type of used event</typeparam>
    /// <param name="eventObject">Object event able event parameter</param>
    /// <remarks>
    /// Parameter especially is useless in functions where event is an event parameter
    /// </remarks>
    /// <returns>Void</returns>
    public delegate void EventDelegate<in T>(T eventObject) where T : EventBase<T>;

    /// <summary>
    /// Subscribe to event.
    /// </summary>
    /// <typeparam name="T">Type of used event</typeparam>
    /// <param name="del">Used function, which call, when event is getting</param>
    /// <returns>Void</returns>
    public static void Subscribe<T>(EventDelegate<T> del) where T : EventBase<T>
    {
        EventBase<T>.Subscribe(del);
    }

    /// <summary>
    /// Unsubscribe from event.
    /// </summary>
    /// <typeparam name="T">Type of used event</typeparam>
    /// <param name="del">Used handler, which may be unsubscribed from event</param>
    /// <returns>Void</returns>
    public static void Unsubscribe<T>(EventDelegate<T> del) where T : EventBase<T>
    {
        EventBase<T>.Unsubscribe(del);
    }

    /// <summary>
    /// Add event for asynchronous sending.
    /// </summary>
    /// <param name="eventObject">Used event, which will be send</param>
    /// <typeparam name="T">Type of event</typeparam>
    /// <returns>Void</returns>
    public static void Call<T>(T eventObject) where T : EventBase<T>
    {
        // Stored by reference, so changing the object's fields before Update runs changes what
        // subscribers receive. Queuing the same object twice delivers it twice.
        execList.Add(eventObject);
    }

    /// <summary>
    /// Send event synchronously.
    /// </summary>
    /// <typeparam name="T">Type of event</typeparam>
    /// <param name="eventObject">Object, which will be send</param>
    /// <returns>Void</returns>
    public static void CallSync<T>(T eventObject) where T : EventBase<T>
    {
        eventObject.CallSync();
    }

    /// <summary>
    /// Raise asynchronously events, which are in queue.
    /// </summary>
    /// <returns>Void</returns>
    [UsedImplicitly]
    public static void Update()
    {
        // The lists are swapped before dispatch, so events that handlers queue during this pass
        // land in the fresh execList. They run on the next Update instead of lengthening this
        // loop.
        List<EventBaseParent> tempList = execList;
        execList = backList;
        backList = tempList;
        // Events run in the order they were queued. One whose type has no subscribers at this
        // moment is dropped without a trace.
        foreach (EventBaseParent event_ in backList)
        {
            event_.CallSync();
        }
        // Cleared only after the whole pass, so the emptied list can serve as the next queue
        // without a new allocation.
        backList.Clear();
    }
    #endregion

    /// <summary>
    /// List, containing asynchronous events, which should be send
    /// </summary>
    private static List<EventBaseParent> execList = new List<EventBaseParent>();
    /// <summary>
    /// Additional list
    /// </summary>
    private static List<EventBaseParent> backList = new List<EventBaseParent>();
}
