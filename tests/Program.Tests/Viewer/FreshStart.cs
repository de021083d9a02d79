using System;
using System.Reflection;

namespace Program.Tests.Viewer
{
	// What a new viewer process starts without: the handlers that the last start's objects (destroyed with its scene)
	// left on amazon.lib.Web's static events (ProfileScreen and AccountToolbar follow the connection).
	static class FreshStart
	{
		public static void ClearStaticEvents()
		{
			foreach (var field in typeof(amazon.lib.Web).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
				if (typeof(Delegate).IsAssignableFrom(field.FieldType))
					field.SetValue(null, null);
		}
	}
}
