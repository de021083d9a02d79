using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace BribeRo
{
	// The GUI's start: the local service launches BribeRo for a job (export wizard, project link, clashes, scheduled
	// import, editor, uploader). Main connects it to the service (App.Service.cs); the service then calls the master's
	// rpc methods (AppShareGUIMaster.rpcRequest*), which open the windows; the job ends the app (OpAppExit).
	public partial class App : Application
	{
		public static App THIS { get; private set; }

		[STAThread]
		public static int Main(string[] args)
		{
			var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
			THIS = app;
			app.StartService(args);
			int code = app.Run();
			app.EndService();
			return code;
		}

		partial void StartService(string[] args);
		partial void EndService();

		// The job is over: leave with its result (0 done, -1 failed or cancelled).
		public static void OpAppExit(int code)
		{
			Application app = Current;
			if (app != null)
				app.Dispatcher.BeginInvoke(new Action(() => app.Shutdown(code)));
		}

		public static void SetWindowIco(Window window)
		{
			window.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/pictures/app.ico", UriKind.Absolute));
		}

		// Images are loaded at once (the file is not kept open) and frozen, so any thread may hand them to a window;
		// an image that cannot be read is null (no preview).
		public static BitmapImage BitmapImageFromFile(string path)
		{
			try
			{
				return load(image => image.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute));
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static BitmapImage BitmapImageFromByteArray(byte[] bytes)
		{
			try
			{
				using (var stream = new MemoryStream(bytes))
					return load(image => image.StreamSource = stream);
			}
			catch (Exception)
			{
				return null;
			}
		}

		static BitmapImage load(Action<BitmapImage> source)
		{
			var image = new BitmapImage();
			image.BeginInit();
			image.CacheOption = BitmapCacheOption.OnLoad;
			source(image);
			image.EndInit();
			image.Freeze();
			return image;
		}
	}
}
