// Replacement for the LitJson library, written from its callers in 002_amazonlib: equality comparers for integer
// dictionary keys (the callers pass them to Dictionary to avoid the default comparer's boxing).
using System.Collections.Generic;

namespace LitJson
{
    /// <summary>
    /// Both hash the key's bits directly; UInt64Comparer folds the high 32 bits into the low.
    /// </summary>
    public sealed class IntComparer : IEqualityComparer<int>
    {
        public static readonly IntComparer Instance = new IntComparer();

        public bool Equals(int x, int y)
        {
            return x == y;
        }

        public int GetHashCode(int obj)
        {
            return obj;
        }
    }

    public sealed class UInt64Comparer : IEqualityComparer<ulong>
    {
        public static readonly UInt64Comparer Instance = new UInt64Comparer();

        public bool Equals(ulong x, ulong y)
        {
            return x == y;
        }

        public int GetHashCode(ulong obj)
        {
            return (int)obj ^ (int)(obj >> 32);
        }
    }
}
