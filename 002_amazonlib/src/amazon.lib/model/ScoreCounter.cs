/*
 * Tracks bytes moved by the single transfer operation counted process-wide. It keeps a static
 * current instance that Init replaces, InitIfNotExist keeps and Reset clears, all under one lock.
 * Transfers get Counter objects from ProcessS3 or ProcessFile, each holding the current instance
 * and a start time. They report back through Add, which sums bytes, unpacked bytes, object count
 * and elapsed time per kind of object. GetScoreInfo returns a snapshot, and SetScoreInfo lets
 * figures from another process overwrite the totals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace amazon.lib
{
	/// <summary>
	/// Counts the bytes of the running transfer (a sync, commit, download): the total to move, what moved,
	/// by kind of object, and the time it took. One operation is counted at a time (Init starts it).
	/// </summary>
	public class ScoreCounter
	{
		public enum objType
		{
			unknown,
			uploadFile,
			downloadFile,
			chunk,
			item,
		}

		/// <summary>Operations reported beside the transfer stages (SyncOperation): a project being edited.</summary>
		public static class Counter
		{
			public enum eOperation
			{
				vimProjEdit = 100,
			}
		}

		/// <summary>Where the running operation stands.</summary>
		public class ScoreInfo
		{
			public SyncOperation operation;
			public long transferredBytes;
			public long totalBytes;
			public long transferredBytes2;
			public long elapsedMs;
		}

		/// <summary>
		/// One lock guards the static current field and the sums of every instance.
		/// </summary>
		static readonly object sync = new object();
		static ScoreCounter current;

		/// <summary>
		/// The stopwatch starts when the instance is made, so elapsed times are measured from Init
		/// or from SetScoreInfo's first call.
		/// </summary>
		internal readonly Stopwatch stopWatch = Stopwatch.StartNew();
		SyncOperation operation;
		long total, transferred, transferred2;
		readonly Dictionary<objType, CounterData> byType = new Dictionary<objType, CounterData>();

		ScoreCounter(long total, SyncOperation operation)
		{
			this.total = total;
			this.operation = operation;
		}

		/// <summary>Starts counting an operation of that total size (bytes).</summary>
		public static void Init(long total, SyncOperation operation)
		{
			lock (sync)
				current = new ScoreCounter(total, operation);
		}

		/// <summary>Starts counting unless an operation is counted already; true if one was (its total may then grow).</summary>
		public static bool InitIfNotExist(long total, SyncOperation operation)
		{
			lock (sync)
			{
				if (current != null)
					return true;
				current = new ScoreCounter(total, operation);
				return false;
			}
		}

		public static void Reset()
		{
			lock (sync)
				current = null;
		}

		public static void AddTotal(long bytes)
		{
			lock (sync)
				if (current != null) current.total += bytes;
		}

		/// <summary>Less to move than counted (e.g. compressed, or already there).</summary>
		public static void DecrementTotal(long bytes)
		{
			lock (sync)
				if (current != null) current.total = Math.Max(0, current.total - bytes);
		}

		/// <summary>The state of the running operation, or null when none is counted.</summary>
		public static ScoreInfo GetScoreInfo()
		{
			lock (sync)
			{
				var c = current;
				if (c == null)
					return null;
				return new ScoreInfo
				{
					operation = c.operation,
					transferredBytes = c.transferred,
					totalBytes = Math.Max(c.total, c.transferred),
					transferredBytes2 = c.transferred2,
					elapsedMs = c.stopWatch.ElapsedMilliseconds,
				};
			}
		}

		/// <summary>Takes the state another process reports for the operation it runs for this one.</summary>
		public static void SetScoreInfo(SyncOperation operation, long transferredBytes, long totalBytes)
		{
			lock (sync)
			{
				if (current == null)
					current = new ScoreCounter(totalBytes, operation);
				current.operation = operation;
				current.total = totalBytes;
				current.transferred = transferredBytes;
			}
		}

		/// <summary>A counter of one object moved to or from the storage; its bytes count when it is disposed.</summary>
		public static amazon.lib.Counter ProcessS3(long size, float compressRatio = 1f, objType category = objType.unknown)
		{
			// current is read without the lock. When nothing is counted, the counter gets null and
			// a start time of 0.
			var c = current;
			return new amazon.lib.Counter(size, compressRatio, c, c != null ? c.stopWatch.ElapsedMilliseconds : 0, 1, category);
		}

		/// <summary>A counter of a file transfer in progress (transferred of total bytes).</summary>
		public static amazon.lib.Counter ProcessFile(long transferredBytes, long totalBytes, float compressRatio, objType category)
		{
			var c = current;
			var counter = new amazon.lib.Counter(c, 0, totalBytes, compressRatio, c != null ? c.stopWatch.ElapsedMilliseconds : 0, 1, category);
			counter.UpdateTransfered(transferredBytes, compressRatio);
			// The counter is marked completed once the transferred bytes reach the total.
			counter.Completed = transferredBytes >= totalBytes;
			return counter;
		}

		internal void Add(long size, long size2, int numElems, long startTimeMs, objType category)
		{
			lock (sync)
			{
				transferred += size;
				transferred2 += size2;
				CounterData d;
				// For a kind not seen yet, TryGetValue leaves d at its default. The entry is then
				// replaced by one with every sum increased.
				byType.TryGetValue(category, out d);
				byType[category] = new CounterData(d.size + size, d.size2 + size2, d.numElems + numElems,
					d.time + (stopWatch.ElapsedMilliseconds - startTimeMs));
			}
		}

		/// <summary>
		/// This is static and marked new because it shares object.ToString's name and parameters.
		/// </summary>
		public static new string ToString()
		{
			return ToString(null);
		}

		/// <summary>The counts of the running operation, one line by kind of object.</summary>
		public static string ToString(string prefix)
		{
			var sb = new StringBuilder(prefix);
			lock (sync)
			{
				var c = current;
				if (c == null)
					return sb.Append("no operation").ToString();
				sb.AppendFormat("{0}: {1} of {2} bytes in {3} ms", c.operation, c.transferred, c.total, c.stopWatch.ElapsedMilliseconds);
				foreach (var p in c.byType)
					sb.AppendFormat("\n  {0}: {1} objects, {2} bytes ({3} unpacked), {4} ms", p.Key, p.Value.numElems, p.Value.size, p.Value.size2, p.Value.time);
			}
			return sb.ToString();
		}
	}
}
