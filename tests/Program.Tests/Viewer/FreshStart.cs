using System;
using System.Reflection;

namespace Program.Tests.Viewer
{
	// What a new viewer process starts without: the handlers that the last start's objects (destroyed with its scene)
	// left on amazon.lib.Web's static events (ProfileScreen and AccountToolbar follow the connection) and on the issue api's.
	static class FreshStart
	{
		public static void ClearStaticEvents()
		{
			foreach (var field in typeof(amazon.lib.Web).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
				if (typeof(Delegate).IsAssignableFrom(field.FieldType))
					field.SetValue(null, null);
			// and the issue api's (a static instance): the handlers of the last start's destroyed objects (Markers2)
			foreach (var field in typeof(vim.MarkerAPI).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				var handlers = field.GetValue(vim.Marker.api) as Delegate;
				if (handlers == null)
					continue;
				foreach (var handler in handlers.GetInvocationList())
					if (handler.Target is UnityEngine.Object && (UnityEngine.Object)handler.Target == null)
						handlers = Delegate.Remove(handlers, handler);
				field.SetValue(vim.Marker.api, handlers);
			}
		}
	}
}
