// The cloud stand-in's start (see CloudServer.cs): mono Cloud.exe [--port N] [--notifier-port N] [--storage-port N]
// [--data DIR] [--settings FILE]. A data folder without accounts.txt gets accounts.sample.txt's accounts.
using System;
using System.IO;
using System.Threading;

namespace Cloud
{
	static class Program
	{
		static int Main(string[] args)
		{
			var settings = Settings.Parse(args);
			Directory.CreateDirectory(settings.DataFolder);
			string accounts = Path.Combine(settings.DataFolder, "accounts.txt");
			string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.sample.txt");
			if (!File.Exists(accounts) && File.Exists(sample))
				File.Copy(sample, accounts);
			using (var server = new CloudServer(settings))
			{
				server.Start();
				var stop = new ManualResetEvent(false);
				Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
				stop.WaitOne();
			}
			return 0;
		}
	}
}
