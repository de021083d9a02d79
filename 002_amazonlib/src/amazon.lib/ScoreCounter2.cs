/*
 * Counter measures one transfer in two units, raw bytes and those bytes scaled by a compression
 * ratio, and reports it to a ScoreCounter with its element count, start time and category. Callers
 * either give a fixed size up front or feed running totals through UpdateTransfered. Flush reports
 * the amount since the last flush and moves the baseline forward, while Dispose reports without
 * moving it. Neither reports when no ScoreCounter was given.
 */
using System;
using vib;

namespace amazon.lib
{
    struct CounterData
    {
        public int numElems;

        public long size; // in bytes
        /// <summary>
        /// Holds the same quantity as size, scaled by the compression ratio.
        /// </summary>
        public long size2;

        public long time; // miliseconds

        public CounterData(long size, long size2, int numElems, long time)
        {
            this.size = size;
            this.size2 = size2;
            this.numElems = numElems;
            this.time = time;
        }
    }

    public class Counter : System.IDisposable
    {
        ScoreCounter scoreCounter;

        long size, size2;
        public long Size { set { size = value; } }

        long startTimeMs;

        long transferred=0;//processed
        long startTransfered;

        long transferred2=0;//processed
        long startTransfered2;

        /// <summary>
        /// startTimeMs is subtracted from scoreCounter.stopWatch, so the currentTimeMs given to the
        /// constructors must be read from that same watch.
        /// </summary>
        public bool IsExpired(long lifeTime) { return scoreCounter.stopWatch.ElapsedMilliseconds - startTimeMs > lifeTime; }

        long totalTransfered;
        long totalTransfered2;
        public bool Completed { get;set; }

        int numElements;

        ScoreCounter.objType category;

        /// <summary>
        /// Scales, then truncates toward zero, e.g. 1000 bytes at ratio 2.5 gives 2500, and 3 bytes
        /// at 0.5 gives 1.
        /// </summary>
        public static long ToUncompressedSize(long bytes, float compressRatio) { return (long)(compressRatio * bytes); }

        public Counter(long size, float compressRatio, ScoreCounter instance, long currentTimeMs, int numElements=1, ScoreCounter.objType category=ScoreCounter.objType.unknown)
        {
            this.scoreCounter = instance;
            this.size = size;
            this.size2 = ToUncompressedSize(size, compressRatio);
            this.numElements = numElements;
            this.startTimeMs = currentTimeMs;

            this.category = category;
        }

        /// <summary>
        /// size and size2 stay 0 here, so if no positive count ever arrives, 0 is reported.
        /// </summary>
        public Counter(ScoreCounter instance, long startTransfered, long totalTransfered, float compressRatio, long currentTimeMs, int numElements=1, ScoreCounter.objType category = ScoreCounter.objType.unknown)
        {
            this.scoreCounter = instance;

            this.startTransfered = startTransfered;
            this.startTransfered2 = ToUncompressedSize(startTransfered, compressRatio);

            this.totalTransfered = totalTransfered;
            this.totalTransfered2 = ToUncompressedSize(totalTransfered, compressRatio);

            this.numElements = numElements;
            this.startTimeMs = currentTimeMs;

            this.category = category;
        }

        /// <summary>
        /// Takes a running total rather than an increment, and each call overwrites the last one.
        /// </summary>
        public void UpdateTransfered(long bytes, float compressRatio)
        {
            transferred = bytes;
            transferred2 = ToUncompressedSize(transferred, compressRatio);
        }

        public void Dispose()
        {
            if(scoreCounter!=null)
            {
                var size_byte = Completed? totalTransfered:transferred;
                var size2_byte = Completed? totalTransfered2:transferred2;

                // A positive count reports the amount past the baseline, e.g. start 100 and
                // transferred 400 give 300. A zero count falls back to the fixed size.
                scoreCounter.Add(size_byte > 0 ? size_byte - startTransfered : size, size2_byte > 0 ? size2_byte - startTransfered2 : size2, numElements, startTimeMs, category);
            }
        }

        public void Flush()
        {
            if(scoreCounter!=null)
            {
                var size_byte = Completed ? totalTransfered : transferred;
                var size2_byte = Completed ? totalTransfered2 : transferred2;

                scoreCounter.Add(size_byte > 0 ? size_byte - startTransfered : size, size2_byte > 0 ? size2_byte - startTransfered2 : size2, numElements, startTimeMs, category);
            }

            // The next report then counts only bytes after this flush.
            startTransfered = transferred; startTransfered2 = transferred2;
        }
    }
}
