/*
 * Splits asynchronous work into a begin call, which returns a pollable process, and an end call
 * that yields the typed result.
 */
using System;

namespace threading
{
    public interface IAsyncAction<T>
    {
        IAsyncProcess BeginInvoke();
        T EndInvoke();
    }

    public interface IAsyncProcess
    {
        float Progress { get; }
        amazon.lib.Result Result { get; }
        bool IsCompleted { get; }
    }
}
