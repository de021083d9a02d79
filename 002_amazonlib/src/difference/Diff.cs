/*
 * Computes line differences as runs of deleted and inserted lines. Text is split into lines, each
 * distinct line gets an integer code shared by both sides, and the search works on those codes.
 * mark flags modified positions in each DiffData, and createDiffs then groups consecutive flagged
 * lines into Items.
 */
using System;
using System.Collections.Generic;

namespace difference
{
    /// <summary>
    /// Line differences between two versions (shortest edit script, Myers' greedy search): the lines of A
    /// deleted and of B inserted, as Items in order. DiffData marks each side's modified lines.
    /// </summary>
    public class Diff
    {
        /// <summary>A run of changes: deletedA lines of A from StartA are replaced by insertedB lines of B from StartB.</summary>
        public struct Item
        {
            public int StartA;
            public int StartB;
            public int deletedA;
            public int insertedB;
        }

        /// <summary>Above this many edits the middle part is taken as replaced whole (keeps the search's memory bounded).</summary>
        public static int MaxEdits = 2048;

        public static Item[] DiffText(string textA, string textB)
        {
            return DiffLines(split(textA), split(textB));
        }

        static string[] split(string text)
        {
            // Windows line ends are normalised first; null is read as empty text, which splits
            // into a single empty line.
            return (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        }

        public static Item[] DiffLines(IList<string> linesA, IList<string> linesB)
        {
            // One dictionary for both sides, so equal lines get equal codes: A ["x","y"] and B
            // ["y","z"] become [0,1] and [1,2].
            var codes = new Dictionary<string, int>();
            return DiffInt(encode(linesA, codes), encode(linesB, codes));
        }

        static int[] encode(IList<string> lines, Dictionary<string, int> codes)
        {
            var res = new int[lines.Count];
            for (int i = 0; i < res.Length; i++)
            {
                int code;
                if (!codes.TryGetValue(lines[i], out code))
                    codes.Add(lines[i], code = codes.Count);
                res[i] = code;
            }
            return res;
        }

        public static Item[] DiffInt(int[] arrayA, int[] arrayB)
        {
            var a = new DiffData(arrayA);
            var b = new DiffData(arrayB);
            mark(a, b);
            return createDiffs(a, b);
        }

        /// <summary>Marks the lines outside a shortest common subsequence as modified.</summary>
        static void mark(DiffData a, DiffData b)
        {
            int lowA = 0, lowB = 0, upA = a.Length, upB = b.Length;
            // A common prefix and suffix are never modified, so trimming them shrinks the search
            // space.
            while (lowA < upA && lowB < upB && a.data[lowA] == b.data[lowB]) { lowA++; lowB++; }
            while (lowA < upA && lowB < upB && a.data[upA - 1] == b.data[upB - 1]) { upA--; upB--; }
            int n = upA - lowA, m = upB - lowB;
            // If one side is empty after trimming, every remaining line of the other is a pure
            // insert or delete.
            if (n == 0 || m == 0)
            {
                for (int i = lowA; i < upA; i++) a.modified[i] = true;
                for (int j = lowB; j < upB; j++) b.modified[j] = true;
                return;
            }

            // forward search; trace[d] holds the furthest x on each diagonal k (index k + d) after d edits
            var trace = new List<int[]>();
            int[] prev = null;
            for (int d = 0; d <= n + m; d++)
            {
                if (d > MaxEdits)
                {
                    for (int i = lowA; i < upA; i++) a.modified[i] = true;
                    for (int j = lowB; j < upB; j++) b.modified[j] = true;
                    return;
                }
                // Only every second slot is used, since k runs from -d to d by steps of two; slot
                // k + d holds diagonal k, and -1 marks a diagonal not reachable within the bounds.
                var v = new int[2 * d + 1];
                for (int k = -d; k <= d; k += 2)
                {
                    int x = -1;
                    if (d == 0)
                        x = 0;
                    else
                    {
                        // from diagonal k+1 by a step down (insert), or from k-1 by a step right (delete)
                        int down = k + 1 <= d - 1 ? prev[k + 1 + d - 1] : -1;
                        int right = k - 1 >= -(d - 1) ? prev[k - 1 + d - 1] : -1;
                        // The move right is taken only if it stays inside the n by m grid.
                        if (right >= 0 && right + 1 <= n && right + 1 - k <= m && right + 1 - k >= 0)
                            x = right + 1;
                        // A move down wins only when it reaches strictly further, and backtrack
                        // must repeat exactly this rule.
                        if (down >= 0 && down - k <= m && down > x)
                            x = down;
                    }
                    if (x >= 0)
                    {
                        int y = x - k;
                        // Follows the run of equal lines along the diagonal at no cost.
                        while (x < n && y < m && a.data[lowA + x] == b.data[lowB + y]) { x++; y++; }
                        if (x >= n && y >= m)
                        {
                            v[k + d] = x;
                            trace.Add(v);
                            // For A [2] against B [3] (after trimming), the end is reached at d =
                            // 2 on diagonal 0, so the trace holds three rows.
                            backtrack(trace, n, m, a, lowA, b, lowB);
                            return;
                        }
                    }
                    v[k + d] = x;
                }
                trace.Add(v);
                prev = v;
            }
        }

        /// <summary>Walks the trace back from (n, m), marking the deleted and inserted lines.</summary>
        static void backtrack(List<int[]> trace, int n, int m, DiffData a, int lowA, DiffData b, int lowB)
        {
            int x = n, y = m;
            // Row 0 is the starting run with no edit, so the walk stops before it; each step
            // undoes one edit and skips the run of equal lines before it, which is left unmarked.
            for (int d = trace.Count - 1; d > 0; d--)
            {
                int k = x - y;
                int[] prev = trace[d - 1];
                int down = k + 1 <= d - 1 ? prev[k + 1 + d - 1] : -1;
                int right = k - 1 >= -(d - 1) ? prev[k - 1 + d - 1] : -1;
                // the same choice as the search made
                int fromRight = (right >= 0 && right + 1 <= n && right + 1 - k <= m && right + 1 - k >= 0) ? right + 1 : -1;
                bool wasDown = down >= 0 && down - k <= m && down > fromRight;
                int px = wasDown ? down : right;
                int py = px - (wasDown ? k + 1 : k - 1);
                if (wasDown)
                    b.modified[lowB + py] = true;   // (px, py) -> (px, py + 1): line py of B inserted
                else
                    a.modified[lowA + px] = true;   // (px, py) -> (px + 1, py): line px of A deleted
                x = px;
                y = py;
            }
        }

        static Item[] createDiffs(DiffData a, DiffData b)
        {
            var items = new List<Item>();
            int lineA = 0, lineB = 0;
            // Unmodified lines pair up one to one; a run collects every modified A line and then
            // every modified B line from that point.
            while (lineA < a.Length || lineB < b.Length)
            {
                if (lineA < a.Length && !a.modified[lineA] && lineB < b.Length && !b.modified[lineB])
                {
                    lineA++;
                    lineB++;
                    continue;
                }
                int startA = lineA, startB = lineB;
                while (lineA < a.Length && (lineB >= b.Length || a.modified[lineA])) lineA++;
                while (lineB < b.Length && (lineA >= a.Length || b.modified[lineB])) lineB++;
                if (startA < lineA || startB < lineB)
                    items.Add(new Item { StartA = startA, StartB = startB, deletedA = lineA - startA, insertedB = lineB - startB });
            }
            return items.ToArray();
        }
    }
}

namespace amazon.lib.difference
{
    /// <summary>The line differences, as the library's own namespace names them.</summary>
    public class Diff : global::difference.Diff
    {
    }
}
