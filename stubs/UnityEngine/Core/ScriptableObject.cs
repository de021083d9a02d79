// Stand-in for the Unity engine (a host these machines lack): ScriptableObject (data assets made in code).
using System;

namespace UnityEngine
{
	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
		public static ScriptableObject CreateInstance(Type type)
		{
			var o = (ScriptableObject)Activator.CreateInstance(type, true);
			var awake = PlayerLoopHost.FindMethod(type, "Awake", 0); if (awake != null) awake.Invoke(o, null);
			var enable = PlayerLoopHost.FindMethod(type, "OnEnable", 0); if (enable != null) enable.Invoke(o, null);
			return o;
		}
		/// <summary>
		/// Type.GetType needs a qualified name; Unity resolves plain class names.
		/// </summary>
		public static ScriptableObject CreateInstance(string className) { var t = Type.GetType(className); return t != null ? CreateInstance(t) : null; }
	}
}
