/*
 * Keeps timestamped, indented log lines in memory and hands each one to the writeLogEvent
 * subscribers. Only the newest MaxLines are kept, while lineCount counts every line ever written,
 * and FullLog uses both to map absolute line numbers onto the kept lines. Each line is built and
 * stored under the sync lock, and subscribers are called after the lock is released. A per-thread
 * counter mutes every Write overload. Byte counting adds sizes from the sized Write and from
 * appendSizeString between StartCounting and WriteTotalSize.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

// The product's log: numbered lines kept in memory (the last MaxLines), passed to the writeLogEvent subscribers
// (the viewer's and the GUI's own logs), with an indent stack, a scope that silences it, and a byte counter
// for the transfer scoring (appendSizeString adds to it between StartCounting and WriteTotalSize).
public static class Log
{
	public const int MaxLines = 10000;
	public static event Action<string> writeLogEvent;
	public static int LineMarker;

	static readonly object sync = new object();
	static readonly List<string> lines = new List<string>();
	static int lineCount;
	static int indent;
	static readonly Stack<int> indents = new Stack<int>();
	/// <summary>
	/// Thread-static, so a scope on one thread never mutes another; it is a count, so nested scopes
	/// stack.
	/// </summary>
	[ThreadStatic] static int disabled;
	static long countedBytes;
	static bool counting;

	// how many lines were written since the start (also those dropped from memory)
	public static int LogLineCount { get { lock (sync) return lineCount; } }

	public static void Write(string str)
	{
		if (disabled > 0 || str == null)
			return;
		string line;
		lock (sync)
		{
			// The indent is read under the lock, so it matches the pushes made so far; after
			// PushIndent(2) and PushIndent(3) a line gets five spaces.
			line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + new string(' ', indent) + str;
			lines.Add(line);
			lineCount++;
			// Lines are added one at a time, so this drops the single oldest line; the 10001st
			// write removes the first.
			if (lines.Count > MaxLines)
				lines.RemoveRange(0, lines.Count - MaxLines);
		}
		// Copied to a local so that an unsubscribe between the test and the call cannot leave a
		// null delegate; subscribers run outside the lock.
		var ev = writeLogEvent;
		if (ev != null)
			ev(line);
	}

	public static void Write(string format, params object[] args)
	{
		if (disabled > 0)
			return;
		// With no arguments the text is used as is, so braces in a plain message never reach
		// string.Format, which would throw on them.
		Write(args == null || args.Length == 0 ? format : string.Format(format, args));
	}

	// a line about a transfer of size bytes (counted while counting)
	public static void Write(int size, string format, params object[] args)
	{
		// The size is counted before Write checks the per-thread disable counter, so sizes written
		// inside a silenced scope still add to the total.
		if (counting)
			Interlocked.Add(ref countedBytes, size);
		Write(format, args);
	}

	// a detail line (the same log)
	public static void Write1(string format, params object[] args)
	{
		Write(format, args);
	}

	public static void PushIndent(int n)
	{
		lock (sync) { indents.Push(n); indent += n; }
	}

	public static void PopIndent()
	{
		// A pop on an empty stack does nothing, so indent never goes below zero; each pop removes
		// exactly what its push added.
		lock (sync) { if (indents.Count > 0) indent -= indents.Pop(); }
	}

	public static List<string> GetLog()
	{
		lock (sync) return new List<string>(lines);
	}

	// appends the lines from line number fromLine (as LogLineCount counts them) on
	public static void FullLog(StringBuilder sb, int fromLine)
	{
		lock (sync)
		{
			// lineCount minus lines.Count is the number of dropped lines: with 12000 written and
			// 10000 kept, fromLine 2500 starts at index 500, and fromLine 1000 starts at index 0.
			int first = Math.Max(0, fromLine - (lineCount - lines.Count));
			for (int i = first; i < lines.Count; i++)
				sb.AppendLine(lines[i]);
		}
	}

	// nothing is written on this thread until the result is disposed
	public static IDisposable DisableInScope()
	{
		// The matching decrement happens in Dispose, so the scope must be disposed on the thread
		// that made it.
		disabled++;
		return new Scope();
	}

	sealed class Scope : IDisposable
	{
		bool done;
		/// <summary>
		/// The done flag makes a second Dispose a no-op, so the counter cannot be decremented
		/// twice.
		/// </summary>
		public void Dispose() { if (!done) { done = true; disabled--; } }
	}

	// "1.5 MB" appended to sb (when given) and returned
	public static string appendSizeString(StringBuilder sb, long size)
	{
		if (counting)
			Interlocked.Add(ref countedBytes, size);
		string[] units = { "B", "KB", "MB", "GB", "TB" };
		double v = size;
		int u = 0;
		// Divides by 1024 until the value is below 1024 or the unit is TB: 1572864 becomes 1536
		// KB, then 1.5 MB. Math.Abs lets negative sizes scale too.
		while (Math.Abs(v) >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
		// Plain bytes print as a whole number; larger units keep up to two decimals, with the
		// invariant culture so the separator is always a dot.
		var s = u == 0 ? size + " B" : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + units[u];
		if (sb != null)
			sb.Append(s);
		return s;
	}

	public static void StartCounting()
	{
		Interlocked.Exchange(ref countedBytes, 0);
		// The total is zeroed before counting starts, so no earlier bytes leak into the new total.
		counting = true;
	}

	public static void WriteTotalSize()
	{
		// Counting stops first, so the appendSizeString call below does not add the total to
		// itself.
		counting = false;
		Write("total size: " + appendSizeString(null, Interlocked.Read(ref countedBytes)));
	}
}
