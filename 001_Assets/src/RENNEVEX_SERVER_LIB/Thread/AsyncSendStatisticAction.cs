/*
 * Uploads one serialised statistics payload on a worker thread using the delegate
 * BeginInvoke/EndInvoke pattern. BeginInvoke wraps the delegate's IAsyncResult so the caller can
 * poll for completion. EndInvoke gets the delegate back from that result to collect its Result.
 */
using System;
using amazon.lib;

namespace threading
{
    public class AsyncSendStatisticAction : IAsyncAction<Result>
    {
        private IAsyncProcess AsyncResult { get; set; }
        private const string sendKey = "Evvirel_viewer";
        private readonly string data;

        public AsyncSendStatisticAction(string _data)
        {
            data = _data;
            // Empty payloads are rejected here, which is why SendStatistic checks for empty data
            // before it builds this object.
            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException();
            }
        }

        public IAsyncProcess BeginInvoke()
        {
            Func<Result> asyncDelegate = () =>
            {
                try
                {
                    var res = amazon.lib.v2.RevisionControl.SendStats(sendKey, data);
                    return res.res;
                }
                catch (Exception e)
                {
                    // An exception on the worker thread is handed to UnityDispatcher for logging
                    // and reported as failed_invalid_result_object.
                    UnityDispatcher.BeginInvoke(() => { UnityEngine.Debug.LogException(e); });
                    return Result.failed_invalid_result_object;
                }
            };

            AsyncResult = new AsyncResultWrapper(asyncDelegate.BeginInvoke(null, null));
            return AsyncResult;
        }

        /// <summary>
        /// Call this only after BeginInvoke. Without a wrapped delegate result, every null check
        /// falls through to failed_invalid_result_object. The delegate's EndInvoke blocks until the
        /// call finishes.
        /// </summary>
        public Result EndInvoke()
        {
            var wrapper = AsyncResult as AsyncResultWrapper;
            var result = (wrapper?.RawData as System.Runtime.Remoting.Messaging.AsyncResult)?.AsyncDelegate;
            var func = result as Func<Result>;
            var lib = func?.EndInvoke(wrapper.RawData);

            return lib ?? Result.failed_invalid_result_object;
        }
    }
}
