/*
 * Finish writes Result and Progress (forced to 1) before the volatile completed flag, so another
 * thread that reads IsCompleted as true then sees both of them.
 */
using amazon.lib;

namespace threading
{
	/// <summary>
	/// A background process of the project (applying changes through the editor): whoever runs it reports its
	/// progress (Process) and its end (Finish); the progress screen waits on IsCompleted.
	/// </summary>
	public sealed class vibAsyncProcess : IAsyncProcess
	{
		volatile bool completed;

		public float Progress { get; private set; }

		public Result Result { get; private set; }

		public bool IsCompleted { get { return completed; } }

		public void Process(float progress)
		{
			Progress = progress;
		}

		public void Finish(Result result)
		{
			Result = result;
			Progress = 1f;
			completed = true;
		}
	}
}
