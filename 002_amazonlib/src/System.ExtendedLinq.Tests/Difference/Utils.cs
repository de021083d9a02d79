/*
 * Wraps an int array for diffing, with one modified flag per item plus two spare slots.
 */
namespace difference
{
    internal class DiffData
    {
        internal DiffData(int[] initData)
        {
            data = initData;
            Length = initData.Length;
            modified = new bool[Length + 2];
        }

        internal int Length;
        internal int[] data;
        internal bool[] modified;
    };
}
