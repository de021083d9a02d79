using System;

namespace Viewer
{
	// The viewer's start: the Unity host's part. Grows with the viewer start issue.
	public static class Program
	{
		public static int Main(string[] args)
		{
			Console.WriteLine("Viewer host: the boot chain is not in the build yet.");
			return 0;
		}
	}
}
