using System;
using System.Reflection;

namespace Program.Tests.Viewer
{
	// What a new viewer process starts without: the handlers that the last start's objects (destroyed with its scene)
	// left on amazon.lib.Web's static events (ProfileScreen and AccountToolbar follow the connection) and on the issue
	// tracker's (Marker.api: Markers2 follows it).
	static class FreshStart
	{
		public static void ClearStaticEvents()
		{
			// nor the scene an earlier start built, nor the project it had the service hold for it
			if (SceneBuilder2.Instance != null)
				SceneBuilder2.Instance.Close();
			if (DorviLin.ViewerMaster.instance != null)
				DorviLin.ViewerMaster.instance.LoadedProjectUnLock();
			foreach (var field in typeof(amazon.lib.Web).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
				if (typeof(Delegate).IsAssignableFrom(field.FieldType))
					field.SetValue(null, null);
			// nor the handlers the last start's viewer objects left on the issue tracker's events (Markers2 and its GUI)
			foreach (var field in typeof(vim.MarkerAPI).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
			{
				var handlers = field.GetValue(vim.Marker.api) as Delegate;
				if (handlers != null)
					foreach (var h in handlers.GetInvocationList())
						if (h.Method.DeclaringType.Assembly == typeof(aux.Singleton<>).Assembly)	// the viewer's (001) objects and closures
							handlers = Delegate.Remove(handlers, h);
				if (typeof(Delegate).IsAssignableFrom(field.FieldType))
					field.SetValue(vim.Marker.api, handlers);
			}
		}
	}
}
