/*
 * Setup order matters: the data folder and platform are set before the scene boots, and
 * PlayerPrefs are saved only after the player loop returns.
 */
using System;
using UnityEngine;

namespace Viewer
{
	// The viewer's start: the Unity host's part. Makes the scene's boot objects and runs the player loop until the
	// viewer quits (Ctrl+C asks it to) or, with --frames N, for N frames. The other arguments stay on the command
	// line, where Platform.LoadPlatformSettings reads them (fileToOpenUrl=..., bucketName=..., navigationMode=...).
	public static class Program
	{
		public static int Main(string[] args)
		{
			int frames = -1;
			int at = Array.IndexOf(args, "--frames");
			// A frame count of -1 means no limit; "--frames" with no value after it keeps -1, and
			// a value that is not a number makes int.Parse throw before any setup.
			if (at >= 0 && at + 1 < args.Length)
				frames = int.Parse(args[at + 1]);

			// Data/StreamingAssets (viewer.config) and Persistent (PlayerPrefs, the project cache) lie next to the exe.
			PlayerLoopHost.SetDataFolder(AppDomain.CurrentDomain.BaseDirectory);
			// The code knows Windows and macOS players; on Linux and Mono it runs as the macOS one (Unix paths).
			Application.platform = RuntimePlatform.OSXPlayer;
			// Cancelling the event keeps the process alive, so Ctrl+C ends the loop through
			// Application.Quit and still reaches PlayerPrefs.Save.
			Console.CancelKeyPress += (sender, e) => { e.Cancel = true; Application.Quit(); };

			Boot.CreateScene();
			PlayerLoopHost.Run(frames);
			PlayerPrefs.Save();
			return 0;
		}
	}
}
