/*
 * Runs a given action on Dispose, at most once.
 */
using System;

namespace aux
{
	/// <summary>
	/// Runs an action when disposed: `using (new ActionDisposer(final)) { ... }` runs it however the block ends.
	/// </summary>
	public sealed class ActionDisposer : IDisposable
	{
		private Action action;

		public ActionDisposer(Action action)
		{
			this.action = action;
		}

		public void Dispose()
		{
			var a = action;
			// The field is cleared before the call, so a repeated Dispose runs nothing.
			action = null;
			if (a != null)
				a();
		}
	}
}
