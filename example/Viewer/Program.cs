using System;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Viewer
{
	// The viewer's start: the Unity host's part. Sets the player's data folder and screen, creates the objects the
	// scene would hold, and runs the stand-in's player loop until Application.Quit or --frames N.
	// Usage: Viewer.exe [--data DIR] [--frames N] [--size WxH]   (DIR defaults to "Data" beside the exe)
	public static class Program
	{
		public static int Main(string[] args)
		{
			string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
			int frames = -1, width = 1280, height = 800;
			for (int i = 0; i + 1 < args.Length; i++)
			{
				if (args[i] == "--data") data = args[++i];
				else if (args[i] == "--frames") frames = int.Parse(args[++i]);
				else if (args[i] == "--size") { var wh = args[++i].Split('x'); width = int.Parse(wh[0]); height = int.Parse(wh[1]); }
			}
			PlayerLoopHost.SetDataFolder(data);
			Screen.SetResolution(width, height, false);
			CreateScene();
			int ran = PlayerLoopHost.Run(frames);
			bool quit = PlayerLoopHost.HasQuit;
			PlayerLoopHost.Shutdown();
			Console.WriteLine("Viewer host: " + ran + " frames, " + (quit ? "Application.Quit" : "frame limit reached") + ".");
			return 0;
		}

		// The objects the scene would hold.
		static void CreateScene()
		{
			new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)).tag = "MainCamera";
			new GameObject("EventSystem", typeof(EventSystem));
			new GameObject("UnityDispatcher", typeof(UnityDispatcher));
			// The boot objects (config.StartupSettingsManager, Platform, FeaturesController, the managers and the
			// screens) come here with the viewer start (issue 7).
		}
	}
}
