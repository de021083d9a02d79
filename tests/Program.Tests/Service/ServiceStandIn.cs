using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Program.Tests.Service
{
	// The local service stand-in (stubs/Service) for the tests that run the viewer: started once, before the first of
	// them, as the README's start starts it before the viewer, on a registry and pipe folder of its own (the test
	// process uses the same ones, so its viewer finds it), and stopped after the last.
	public sealed class ServiceStandIn : IDisposable
	{
		public readonly string Folder;
		public readonly string WorkingFolder;
		Process process;
		readonly ManualResetEvent ready = new ManualResetEvent(false);
		public readonly System.Collections.Generic.List<string> Output = new System.Collections.Generic.List<string>();

		public ServiceStandIn()
		{
			Folder = Path.Combine(Path.GetTempPath(), "dorvilin-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			WorkingFolder = Path.Combine(Folder, "Revizto4");
			Directory.CreateDirectory(WorkingFolder);
			Environment.SetEnvironmentVariable("DORVILIN_REGISTRY", Path.Combine(Folder, "registry"));
			Environment.SetEnvironmentVariable("DORVILIN_PIPE_DIR", Path.Combine(Folder, "pipes"));
			DorviLin.Utils.SetWindowsWorkingFolder(WorkingFolder);
			Start();
		}

		/// <summary>Starts the service; again once a job stopped it (the tests after that job find it running).</summary>
		public void Start()
		{
			if (process != null && !process.WaitForExit(5000))
				return;
			ready.Reset();
			var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Service.exe") + "\"")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			process = Process.Start(psi);
			process.OutputDataReceived += (s, e) => line(e.Data);
			process.ErrorDataReceived += (s, e) => line(e.Data);
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			if (!ready.WaitOne(TimeSpan.FromSeconds(30)))
				throw new InvalidOperationException("the service stand-in did not start:\n" + string.Join("\n", Output));
		}

		/// <summary>Whether the service stopped (as a job asks it to) within the time.</summary>
		public bool Stopped(int timeoutMs)
		{
			return process.WaitForExit(timeoutMs);
		}

		void line(string text)
		{
			if (text == null)
				return;
			lock (Output)
				Output.Add(text);
			if (text.StartsWith("Service: ready"))
				ready.Set();
		}

		/// <summary>Waits until the service's output has a line containing the text.</summary>
		public bool WaitFor(string text, int timeoutMs = 10000)
		{
			var clock = Stopwatch.StartNew();
			do
			{
				lock (Output)
					if (Output.Exists(l => l.Contains(text)))
						return true;
				Thread.Sleep(20);
			}
			while (clock.ElapsedMilliseconds < timeoutMs);
			return false;
		}

		public void Dispose()
		{
			try
			{
				if (!process.HasExited)
					process.Kill();
				process.WaitForExit(5000);
			}
			catch (InvalidOperationException)
			{
			}
			try
			{
				Directory.Delete(Folder, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
