/*
 * Adds overloads to the RPC link that send to the link's own owner and forward to the owner-taking
 * forms. request can add a timeout, and the two requestLock forms pass their callbacks straight
 * through. IsWaiting tells, by a message's code and marker, whether an incoming answer or task
 * message belongs to a request still pending here.
 */
using System;
using System.Threading;
using vib;

namespace DorviLin
{
    /// <summary>The RPC link's calls in the form later callers (003, 001) write them: named, with a timeout and a priority.</summary>
    public partial class RPC
    {
        /// <summary>
        /// Values 0 to 2, low to high.
        /// </summary>
        public const int PriorityLow = 0;
        public const int PriorityNormal = 1;
        public const int PriorityHigh = 2;

        /// <summary>Whether this link waits for the answer (or task progress) a message carries.</summary>
        internal bool IsWaiting(MsgRPC msgRPC)
        {
            lock (this)
            {
                // Plain answers are looked up in requestMap and task answers and progress in
                // taskRequestMap, both by the message's marker; every other code returns false.
                switch (msgRPC.code)
                {
                    case MsgRPC.Code.answer:
                        return requestMap.ContainsKey(msgRPC.marker);
                    case MsgRPC.Code.task_answer:
                    case MsgRPC.Code.task_progress:
                        return taskRequestMap.ContainsKey(msgRPC.marker);
                    default:
                        return false;
                }
            }
        }

        /// <summary>A request to the owner's app; with a timeout (ms) the answer is Result.Timeout when none came in time.</summary>
        public void request(string name, byte[] bytes, int? timeout = null, int priority = PriorityNormal, Action<Result, byte[]> answer = null)
        {
            Action<Result, byte[]> once = answer;
            // With no timeout, or one of 0 or less, no timer is made and the answer goes through
            // as given.
            if (timeout.HasValue && timeout.Value > 0)
            {
                int answered = 0;
                Timer timer = null;
                Action<Result, byte[]> callback = answer;
                once = (res, data) =>
                {
                    // Only the first of the real answer and the timer gets through. For example,
                    // with a 5000 ms timeout, an answer at 3000 ms is passed on and the timer is
                    // disposed; if no answer has come by 5000 ms, Result.Timeout is passed on and
                    // a later answer is dropped.
                    if (Interlocked.Exchange(ref answered, 1) != 0) return;
                    if (timer != null) timer.Dispose();
                    if (callback != null) callback(res, data);
                };
                timer = new Timer(_ => once(Result.Timeout, null), null, timeout.Value, Timeout.Infinite);
            }
            // A null answer becomes a callback that does nothing.
            request(owner, name, bytes, once ?? ((res, data) => { }));
        }

        public ProgressAsyncInterface requestLock(string name, byte[] bytes, Action<Result> answer, int priority = PriorityNormal)
        {
            return requestLock(owner, name, bytes, answer);
        }

        /// <summary>progress: busy (held by peer); beginParallelRequestLock: locked; msg_progress: another peer asks to free it; msg_cancel: ended.</summary>
        public ProgressAsyncInterface requestLock(string name, byte[] bytes,
                Action<ProgressAsyncInterface, int> progress, Action<ProgressAsyncInterface> beginParallelRequestLock,
                Action<ProgressAsyncInterface, int> msg_progress, Action<Result> msg_cancel,
                Action<ProgressAsyncInterface, string> on_custom = null, int priority = PriorityNormal)
        {
            return requestLock(owner, name, bytes, progress, beginParallelRequestLock, msg_progress, msg_cancel, on_custom);
        }
    }
}
