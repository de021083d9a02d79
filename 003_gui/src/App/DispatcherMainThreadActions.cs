using System;
using System.Collections.Generic;
using System.Windows.Threading;
using vim;

namespace BribeRo
{
	// The GUI's main thread for amazon.lib: vim.MainThreadActions.Add/Rem run on the WPF dispatcher (the UI thread).
	class DispatcherMainThreadActions : MainThreadActions
	{
		readonly Dispatcher dispatcher;
		readonly Dictionary<Action, DispatcherTimer> timeouts = new Dictionary<Action, DispatcherTimer>();
		Action<Exception> exceptionListeners;

		public DispatcherMainThreadActions(Dispatcher dispatcher)
		{
			this.dispatcher = dispatcher;
			MainThreadActions.cur = this;
		}

		protected override void add(Action action)
		{
			dispatcher.BeginInvoke(new Action(() => run(action)));
		}

		// One pending timeout per action: adding it again restarts it; Rem cancels it.
		protected override void add(double timeout_sec, Action action)
		{
			var timer = new DispatcherTimer(TimeSpan.FromSeconds(Math.Max(0, timeout_sec)), DispatcherPriority.Normal, (sender, e) =>
			{
				((DispatcherTimer)sender).Stop();
				lock (timeouts)
					timeouts.Remove(action);
				run(action);
			}, dispatcher);
			lock (timeouts)
			{
				if (timeouts.TryGetValue(action, out DispatcherTimer old))
					old.Stop();
				timeouts[action] = timer;
			}
		}

		protected override bool rem(Action action)
		{
			lock (timeouts)
			{
				if (!timeouts.TryGetValue(action, out DispatcherTimer timer))
					return false;
				timer.Stop();
				timeouts.Remove(action);
				return true;
			}
		}

		protected override void addExceptionListener(Action<Exception> listener)
		{
			exceptionListeners += listener;
		}

		void run(Action action)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				if (exceptionListeners != null)
					exceptionListeners(e);
				else
					Log.Write("MainThreadActions: {0}", e.ToString());
			}
		}
	}
}
