/*
 * Adapts a standard IAsyncResult to the library's IAsyncProcess. Only IsCompleted reflects the
 * real operation; Progress always reads 0 and Result always reads ok, so the outcome must come
 * from EndInvoke.
 */
using System;
using amazon.lib;

namespace threading
{
    class AsyncResultWrapper : IAsyncProcess
    {
        public AsyncResultWrapper(IAsyncResult result)
        {
            RawData = result;
        }

        public IAsyncResult RawData { get; private set; }

        public float Progress
        {
            get { return 0; }
        }

        public Result Result
        {
            get { return Result.ok; }
        }

        public bool IsCompleted
        {
            get { return RawData.IsCompleted; }
        }
    }
}
