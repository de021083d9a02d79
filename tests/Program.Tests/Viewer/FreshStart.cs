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
			foreach (var field in typeof(amazon.lib.Web).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
				if (typeof(Delegate).IsAssignableFrom(field.FieldType))
					field.SetValue(null, null);
			// nor the last start's handlers on the issue tracker's events (Markers2 and its GUI), nor its open project's issues
			foreach (var field in typeof(vim.MarkerAPI).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
				if (typeof(Delegate).IsAssignableFrom(field.FieldType))
					field.SetValue(vim.Marker.api, null);
			vim.Marker.api.CloseProject();
		}
	}
}
