// Stand-in for the DorviLin service (see README): its start. It opens the router's pipe (named after the working
// folder, as 002 Router.PIPE_NAME), records where it is in the registry (HKLM ...\Revizto4\Service Location, which
// 002 RouterClient starts when no service answers), connects its share app and runs its main-thread actions.
// Options: --viewer PATH, --gui PATH (the uploader), --editor PATH: the programs the share app starts.
using System;
using System.Threading;

namespace DorviLin.Service
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			var share = new ShareApp();
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--viewer": share.ViewerPath = args[i + 1]; break;
					case "--gui": share.UploaderPath = args[i + 1]; break;
					case "--editor": share.EditorPath = args[i + 1]; break;
				}
			}
			Log.writeLogEvent += line => Console.WriteLine(line);

			var router = new RouterHost(Router.PIPE_NAME);
			if (!router.Start())
			{
				Console.Error.WriteLine("Service: cannot open the pipe " + router.PipeName);
				return 1;
			}
			Utils.RegSetString(Utils.HKEY_LOCAL_MACHINE, "Software\\Daltalia LLC\\Revizto4\\Service", "Location",
				typeof(Program).Assembly.Location);

			var exit = new ManualResetEvent(false);
			share.OnExit += () => exit.Set();
			ServiceClient.Singleton.Init(share);
			ServiceClient.Singleton.Begin(10, "", connected =>
			{
				if (!connected)
					exit.Set();
			});
			if (!ServiceClient.Singleton.WaitConnect())
			{
				Console.Error.WriteLine("Service: the share app cannot connect to " + router.PipeName);
				return 1;
			}
			Console.WriteLine("Service: ready on \\\\.\\pipe\\" + router.PipeName + " (working folder " + Utils.WindowsWorkingFolder() + ")");

			var queue = vim.MainThreadActions.cur as vim.MainThreadActions.Queue;
			while (!exit.WaitOne(10))
			{
				if (queue != null)
					queue.Drain();
			}
			ServiceClient.Singleton.End();
			return 0;
		}
	}
}
