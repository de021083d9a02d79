using System;
using System.IO;
using System.Threading;
using DorviLin;
using UnityEngine;
using Xunit;

namespace Program.Tests.Service
{
	// The viewer's link to the local service (RunDorviLin in viewer.config): the start connects it through the pipe
	// stand-in, and the service's share app answers it.
	[Collection("PlayerLoop")]
	public class ServiceLinkTests
	{
		readonly ServiceStandIn service;

		public ServiceLinkTests(ServiceStandIn service)
		{
			this.service = service;
		}

		// Starts the viewer on a fresh data folder for some frames, as ViewerStartTests does.
		internal static string StartViewer(Action<string> prepare = null, int frames = 10)
		{
			var data = Path.Combine(Path.GetTempPath(), "viewer-start-" + Guid.NewGuid().ToString("N"));
			var streamingAssets = Path.Combine(data, "Data", "StreamingAssets");
			Directory.CreateDirectory(streamingAssets);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "StreamingAssets", "viewer.config"),
				Path.Combine(streamingAssets, "viewer.config"));
			PlayerLoopHost.Reset();
			PlayerLoopHost.FixedDeltaTime = 0.05f;
			PlayerLoopHost.SetDataFolder(data);
			// prepare runs after the data folder is set but before the scene is created, so
			// anything it writes is there when the scene starts.
			if (prepare != null)
				prepare(data);
			Application.platform = RuntimePlatform.OSXPlayer;
			global::Viewer.Boot.CreateScene();
			PlayerLoopHost.Run(frames);
			return data;
		}

		internal static bool RunUntil(Func<bool> done, int timeoutMs = 10000)
		{
			var clock = System.Diagnostics.Stopwatch.StartNew();
			while (!done())
			{
				if (clock.ElapsedMilliseconds > timeoutMs)
					return false;
				// Each pass runs one frame, then sleeps 10 ms so the pipe and service threads can
				// make progress between frames.
				PlayerLoopHost.Run(1);
				Thread.Sleep(10);
			}
			return true;
		}

		[Fact]
		public void TheStartConnectsTheViewerToTheServiceWhoseShareAppAnswersIt()
		{
			StartViewer();

			Assert.True(RunUntil(() => ViewerMaster.instance != null && ViewerMaster.instance.appShare != null));
			Assert.True(ServiceClient.Singleton.IsConnected);
			Assert.True(service.WaitFor("(Viewer "));

			string unc = null;
			// The path "/./a/../b" is normalized as follows: "." is dropped and "a/.." cancels
			// out, leaving the working folder plus "b".
			ViewerMaster.instance.ValidateUNC(service.WorkingFolder + "/./a/../b", path => unc = path);
			Assert.True(RunUntil(() => unc != null));
			Assert.Equal(Path.Combine(service.WorkingFolder, "b"), unc);
		}
	}
}
