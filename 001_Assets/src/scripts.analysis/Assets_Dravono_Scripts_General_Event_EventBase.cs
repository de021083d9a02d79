/*
 * Generic dispatcher behind every event type. Because T is the event class itself, each closed
 * EventBase of T has its own static subscriber delegate and lock counter. Subscribe ignores a
 * handler that is already present. CallSync skips dispatch when nobody listens or when a dispatch
 * of the same type is already running. MakeCall invokes each handler through reflection, and it
 * logs and swallows any handler exception so the remaining handlers still run.
 */
using System;
using System.Reflection;
using JetBrains.Annotations;
using UnityEngine;
/// <summary>
/// Class for making event invocation and unsubscribing
/// </summary>
public class EventBase<T> : EventBaseParent where T : EventBase<T>
{
    /// <summary>
    /// List, containing all functions, subscribed to current event
    /// </summary>
    [CanBeNull]
    private static Events.EventDelegate<T> events = null;
    /// <summary>
    /// Is events locked?
    /// </summary>
    private static int LockCount = 0;
    #region Event System related methods

    /// <summary>
    /// Make synchronous invokation of all subscribers
    /// </summary> 
    public override void CallSync()
    {
        if (events == null)
            return;
        // If a handler raises its own event type synchronously, the nested call finds LockCount
        // above 0 and is dropped, not deferred.
        if (LockCount > 0)
            return;
        MakeCall();
    }

    /// <summary>
    /// Subscribe to event.
    /// </summary>
    /// <param name="del">Used function, which call, when event is getting</param>
    /// <returns>Void</returns>
    public static void Subscribe(Events.EventDelegate<T> del)
    {
        // Check, if we already subscribed, than return
        if (events != null && Array.IndexOf(events.GetInvocationList(), del) >= 0)
            return;
        events += del;
    }

    /// <summary>
    /// Unsubscribe from event.
    /// </summary>
    /// <param name="del">Used handler, which may be unsubscribed from event</param>
    /// <returns>Void</returns>
    public static void Unsubscribe(Events.EventDelegate<T> del)
    {
        // Removing a handler that is not subscribed does nothing. Removing the last one leaves
        // events null, which CallSync checks for.
        events -= del;
    }
    #endregion

    /// <summary>
    /// Method, which bring to life message calling
    /// </summary>
    private void MakeCall()
    {
        LockCount++;
        // GetInvocationList returns a snapshot array, so subscribing or unsubscribing inside a
        // handler does not change the current pass.
        foreach (Delegate handler in events.GetInvocationList())
        {
            // Refilled before every handler because this one slot is static and shared by all
            // event types, and a handler that raises another event overwrites it.
            objectArrayForOptimization[0] = this;
            try
            {
                handler.Method.Invoke(handler.Target, objectArrayForOptimization);
            }
            catch (TargetInvocationException exception)
            {
                // Method.Invoke wraps a handler's own exception in TargetInvocationException, so
                // the real message and throwing method come from InnerException.
                Debug.Log("EventSystem. Exception \"" + exception.InnerException.Message +
                    "\" occurs in invocation event \"" + handler.Method.Name + "\" for \"" +
                    (handler.Target != null ? handler.Target.GetType() : handler.Method.DeclaringType).Name + "\". Exception occurs in function \"" +
                    exception.InnerException.TargetSite.Name + "\" in \"" +
                    exception.InnerException.TargetSite.DeclaringType + "\".");
            }
            catch (Exception exception)
            {
                Debug.Log("EventSystem. Exception in subscriber invoke: " + exception.Message +
                    Environment.NewLine + exception.StackTrace);
            }
        }
        // Reached after every handler because both catch blocks absorb handler failures, so the
        // lock is released at the end of each dispatch.
        LockCount--;
    }
}
