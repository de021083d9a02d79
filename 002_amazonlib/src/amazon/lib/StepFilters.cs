/*
 * Declares an interface whose IsSkip tests a 64-bit hash.
 */
using LitJson;
using System;

namespace amazon.lib
{
    public interface IFilter
    {
        bool IsSkip(UInt64 hash);
        int NumProceeded { get; }
    }
}
