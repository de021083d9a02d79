/*
 * Declares the contract for tracking which scene chunks, keyed by a 64-bit hash, are already
 * loaded. IsSkip queries a hash, SetChunk records a chunk, GetLoaded takes optional callbacks for
 * the loaded, not-loaded, success and batch-flush cases, and Clean resets the state.
 */
using static amazon.lib.S3Sample;
using System;
using System.Linq;
using IO = System.IO;
namespace amazon.lib
{
    interface ILoadFilter
    {
        bool IsSkip(UInt64 hash);

        void SetChunk(UInt64 hash, vib.scene.Chunk chunk);

        void GetLoaded<T>(UInt64 hash
                          , Action<T> actionIfNotLoaded = null
                          , Action<T, IO.Stream, Element> actionIfNotLoadedStream = null
                          , Action<T> actionIfLoaded = null
                          , Action<T> actionIfSucces = null
                          , Action actionBatchFlush = null) where T : vib.scene.Chunk, new();

        int NumLoaded { get; }

        void Clean();
    }
}
