using System;
using System.Reflection;

namespace Program.Tests.Viewer
{
	// What a new viewer process starts without: the handlers that the last start's objects (destroyed with its scene)
	// left on amazon.lib.Web's static events (ProfileScreen and AccountToolbar follow the connection) and on the issue
	// tracker's (Marker.api: Markers2 follows it) and on the project's (vib.Project: RevisionControl follows it).
	static class FreshStart
	{
		public static void ClearStaticEvents()
		{
			// nor the scene an earlier start built, nor the project it had the service hold for it
			if (SceneBuilder2.Instance != null)
				SceneBuilder2.Instance.Close();
			if (DorviLin.ViewerMaster.instance != null)
				DorviLin.ViewerMaster.instance.LoadedProjectUnLock();
			// nor the camera rig an earlier start's scene held (UnityHelpers keeps its MouseLookAdvanced parts, found once)
			typeof(aux.UnityHelpers).GetField("_mouseLookAdvancedArray", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
			foreach (var field in typeof(amazon.lib.Web).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
				if (typeof(Delegate).IsAssignableFrom(field.FieldType))
					field.SetValue(null, null);
			// nor the handlers the last start's viewer objects left on the issue tracker's events (Markers2 and its GUI)
			// and on the project's static events (RevisionControl's, which call its toolbars)
			foreach (var field in typeof(vim.MarkerAPI).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
				RemoveViewerHandlers(field, vim.Marker.api);
			foreach (var field in typeof(vib.Project).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
				RemoveViewerHandlers(field, null);
			// nor the frame a text field last had the keyboard at (UIHelper keeps it static; the frames count from 0 again)
			typeof(UIHelper).GetField("lastInputFieldFocusFrame", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, int.MinValue);
			// nor the receivers of the user's messages that the last start's screens left on aux.Trace (a progress or profile
			// screen still shown: a destroyed one's receiver throws, and the ones after it are not told)
			aux.Trace.ErrorReceiver = null;
			aux.Trace.WarningReceiver = null;
			aux.Trace.ConfermationReceiver = null;
			// nor the vector document processor with the views the last start's screens subscribed to its resizes (a quit
			// closes it: Platform.OnDisable)
			VectorDocumentProcessor.CloseInstance();
			// nor the navigation sub-mode (and its handlers) that NavigationManager keeps static
			foreach (var field in typeof(NavigationManager).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
				field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
		}

		static void RemoveViewerHandlers(FieldInfo field, object target)
		{
			var handlers = field.GetValue(target) as Delegate;
			if (handlers == null)
				return;
			foreach (var h in handlers.GetInvocationList())
				if (h.Method.DeclaringType.Assembly == typeof(aux.Singleton<>).Assembly)	// the viewer's (001) objects and closures
					handlers = Delegate.Remove(handlers, h);
			field.SetValue(target, handlers);
		}
	}
}
