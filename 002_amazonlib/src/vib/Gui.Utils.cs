using System;

namespace vib
{
	// For the export GUI (003 AppShareGUIMaster): its lock retries wait a little before asking again.
	public static partial class Utils
	{
		/// <summary>Runs action once, on the main thread, after ms milliseconds.</summary>
		public static void stopWatch(int ms, Action action)
		{
			vim.MainThreadActions.Add(ms / 1000.0, action);
		}
	}
}
