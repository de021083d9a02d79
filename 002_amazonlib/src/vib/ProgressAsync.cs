using System;
using System.Collections.Generic;
using System.Threading;

namespace vib
{
	// Progress of a long operation that runs on another thread: its value (0..1) and message, the operation it is in
	// (with done and total amounts, e.g. bytes), a cancel request that the operation polls or listens to, and
	// whether the operation has ended.
	public interface ProgressAsyncInterface
	{
		void set(float value, string message = null);
		// adds to the value
		void inc(float step);
		float Get();
		float Get(out string message);
		void setOperation(int operation, long state, long total);
		void setOperation(ProgressAsyncBase.Operation operation, long state, long total);
		long getState();
		long getTotal();
		// the least change of the value that is reported
		float Threshold { get; set; }
		int GetOperation(out long state, out long total);
		void CancelRequest();
		bool isCancelRequest();
		bool isCanceled { get; }
		void AddCancelRequestListener(Action listener);
		void RemCancelRequestListener(Action listener);
		bool IsMainThreadUpdate();
		bool TaskEnded { get; set; }
	}

	// Reports each change to update; with isMainThreadUpdate, through the synchronisation context of the thread
	// that created it (the UI thread), when it has one.
	public class ProgressAsyncBase : ProgressAsyncInterface
	{
		public enum Operation { None = 0, Download = 1, Upload = 2, Compress = 3, Extract = 4 }

		// told each change (subscribers may add themselves: update += ...)
		public Action<ProgressAsyncInterface> update;
		protected readonly bool isMainThreadUpdate;
		protected float value, value_reported;
		protected string message;
		protected int operation;
		protected long state, total;
		readonly SynchronizationContext context;
		readonly object sync = new object();
		readonly List<Action> cancelListeners = new List<Action>();
		volatile bool cancelRequested;
		volatile bool taskEnded;

		public ProgressAsyncBase(Action<ProgressAsyncInterface> update, bool isMainThreadUpdate)
		{
			this.update = update;
			this.isMainThreadUpdate = isMainThreadUpdate;
			if (isMainThreadUpdate)
				context = SynchronizationContext.Current;
		}

		protected virtual void doUpdate()
		{
			if (update == null)
				return;
			value_reported = value;
			var u = update;
			if (context != null && context != SynchronizationContext.Current)
				context.Post(_ => u(this), null);
			else
				u(this);
		}

		public void set(float value, string message = null)
		{
			lock (sync)
			{
				value = Math.Max(0f, Math.Min(1f, value));
				bool small = Threshold > 0 && message == null && Math.Abs(value - value_reported) < Threshold && value < 1f;
				this.value = value;
				if (message != null)
					this.message = message;
				if (small)
					return;
			}
			doUpdate();
		}

		public void inc(float step) { set(Get() + step); }

		public float Get() { lock (sync) return value; }

		public float Get(out string message)
		{
			lock (sync)
			{
				message = this.message;
				return value;
			}
		}

		// reported when the operation or its counts change (the RPC link sets them before each message, which set reports:
		// an unchanged operation must not report the last message again)
		public void setOperation(int operation, long state, long total)
		{
			lock (sync)
			{
				if (this.operation == operation && this.state == state && this.total == total)
					return;
				this.operation = operation;
				this.state = state;
				this.total = total;
				if (total > 0)
					value = Math.Min(1f, (float)state / total);
			}
			doUpdate();
		}

		public void setOperation(Operation operation, long state, long total)
		{
			setOperation((int)operation, state, total);
		}

		public int GetOperation(out long state, out long total)
		{
			lock (sync)
			{
				state = this.state;
				total = this.total;
				return operation;
			}
		}

		public float Threshold { get; set; }

		public long getState() { lock (sync) return state; }
		public long getTotal() { lock (sync) return total; }

		public void CancelRequest()
		{
			Action[] listeners;
			lock (sync)
			{
				if (cancelRequested)
					return;
				cancelRequested = true;
				listeners = cancelListeners.ToArray();
			}
			foreach (var l in listeners)
				l();
		}

		public bool isCancelRequest() { return cancelRequested; }

		public void Cancel() { CancelRequest(); }

		public bool isCanceled { get { return cancelRequested; } }

		// a listener added after the cancel request runs at once
		public void AddCancelRequestListener(Action listener)
		{
			lock (sync)
			{
				if (!cancelRequested)
				{
					cancelListeners.Add(listener);
					return;
				}
			}
			listener();
		}

		public void RemCancelRequestListener(Action listener)
		{
			lock (sync) cancelListeners.Remove(listener);
		}

		public bool IsMainThreadUpdate() { return isMainThreadUpdate; }

		public bool TaskEnded
		{
			get { return taskEnded; }
			set { taskEnded = value; }
		}
	}

	public class ProgressAsync : ProgressAsyncBase
	{
		public ProgressAsync(Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true)
			: base(update, isMainThreadUpdate)
		{
		}
	}
}
