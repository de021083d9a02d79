/*
 * Reports progress of nested storage operations as a tree. Each child maps its own 0..1 value into
 * a slice of its parent. Only the root raises Changed and passes itself to
 * RevisionControl.onProgress. A static Canceled flag shared by the whole process is polled by
 * running operations, and setting it true also raises OnDoCancel. Counter and SizeRatio carry the
 * transfer's byte counting alongside the value.
 */
using System;

namespace amazon.lib
{
	/// <summary>
	/// Progress of a storage operation as a tree: a child covers a share (scale) of its parent from the parent's
	/// value when it was made; its value 0..1 moves the parent's. Canceled is the process-wide stop request.
	/// </summary>
	public class BelbevikProgressArgs : EventArgs
	{
		static bool canceled;

		/// <summary>Raised when a stop of the running storage operations is asked.</summary>
		public static event Action OnDoCancel;

		public static bool Canceled
		{
			get { return canceled; }
			set
			{
				canceled = value;
				var ev = OnDoCancel;
				// Only setting true raises OnDoCancel; clearing the flag is silent.
				if (value && ev != null) ev();
			}
		}

		public readonly string Name;
		readonly BelbevikProgressArgs parent;
		readonly float start, scale;
		float value;
		/// <summary>Unpacked size per transferred byte (for the score of the transfer).</summary>
		public float SizeRatio;
		public string Message;
		/// <summary>The counter of the file transfer this progress follows, if any.</summary>
		public Counter counter;

		/// <summary>The root's value changed (value 0..1, message).</summary>
		public event Action<float, string> Changed;

		public BelbevikProgressArgs(string name, BelbevikProgressArgs parent = null, float start = 0f, float scale = 1f, float sizeRatio = 1f)
		{
			Name = name;
			this.parent = parent;
			this.start = start;
			this.scale = scale;
			SizeRatio = sizeRatio;
		}

		public float Value
		{
			get { return value; }
		}

		/// <summary>A child covering `share` of this progress from its current value.</summary>
		public BelbevikProgressArgs Child(float share, string name = null, float sizeRatio = 1f)
		{
			// The child starts at this progress's current value. Example: parent at 0.2,
			// Child(0.5), then child SetValue(0.6) sets the parent to 0.2 + 0.6 * 0.5 = 0.5.
			return new BelbevikProgressArgs(name ?? Name, this, value, share, sizeRatio);
		}

		public void SetValue(float v, string message = null)
		{
			// The value is clamped to 0..1, so an overshooting increment stops at the end of the
			// child's share.
			value = Math.Max(0f, Math.Min(1f, v));
			if (message != null)
				Message = message;
			if (parent != null)
				parent.SetValue(start + value * scale, message);
			else
			{
				var ev = Changed;
				if (ev != null) ev(value, Message);
				RevisionControl.onProgress(this);
			}
		}

		/// <summary>Moves the value on by delta; a finished transfer's counter is counted (flushed) when asked.</summary>
		public void Increment(float delta, string message = null, bool flushCounter = false)
		{
			SetValue(value + delta, message);
			if (flushCounter && counter != null)
				counter.Flush();
		}

		/// <summary>Moves the value on by delta, for a part whose unpacked size per byte is sizeRatio.</summary>
		public void Increment(float delta, string message, float sizeRatio)
		{
			SizeRatio = sizeRatio;
			SetValue(value + delta, message);
		}

		/// <summary>The value an inner transfer reports (0..1), with its message, size and what it is.</summary>
		public void SetInner(float innerValue, string message, string size, object description)
		{
			// Missing parts leave spaces between the fields; Trim removes only those at the ends.
			SetValue(innerValue, string.Format("{0} {1} {2}", message, size, description).Trim());
		}

		public override string ToString()
		{
			return string.Format("{0} {1:0.##}", Name, value);
		}
	}
}
