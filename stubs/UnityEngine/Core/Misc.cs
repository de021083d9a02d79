// Stand-in for the Unity engine (a host these machines lack): scene management (one scene, held by the host),
// assertions, and the UnityEditor namespace that the one editor script names.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public string name { get; internal set; }
		public string path { get; internal set; }
		public int buildIndex { get; internal set; }
		public bool isLoaded { get { return true; } }
		public bool IsValid() { return name != null; }
		public int rootCount { get { return GetRootGameObjects().Length; } }
		/// <summary>
		/// Roots come from FindObjectsOfType, which keeps active objects only, so inactive roots
		/// are left out here (and so survive a Single load), unlike Unity, which returns them too.
		/// </summary>
		public GameObject[] GetRootGameObjects() { return Object.FindObjectsOfType<Transform>().Where(t => t.parent == null).Select(t => t.gameObject).ToArray(); }
	}
	public enum LoadSceneMode { Single, Additive }
	// The host holds one scene; loading another in Single mode destroys what DontDestroyOnLoad did not keep.
	public static class SceneManager
	{
		static Scene active = new Scene { name = "Main", path = "Assets/Main.unity" };
		public static event Action<Scene, LoadSceneMode> sceneLoaded;
		public static event Action<Scene> sceneUnloaded;
		public static event Action<Scene, Scene> activeSceneChanged;
		public static int sceneCount { get { return 1; } }
		public static Scene GetActiveScene() { return active; }
		public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
		public static void LoadScene(int index) { LoadScene("Scene" + index, LoadSceneMode.Single); }
		/// <summary>
		/// This load completes before the call returns, whereas Unity finishes it in a later frame;
		/// in Additive mode no scene is added and sceneLoaded gets the current scene.
		/// </summary>
		public static void LoadScene(string sceneName, LoadSceneMode mode)
		{
			var old = active;
			if (mode == LoadSceneMode.Single)
			{
				foreach (var root in old.GetRootGameObjects()) if (!root.m_dontDestroyOnLoad) Object.Destroy(root);
				if (sceneUnloaded != null) sceneUnloaded(old);
				active = new Scene { name = sceneName, path = "Assets/" + sceneName + ".unity" };
				if (activeSceneChanged != null) activeSceneChanged(old, active);
			}
			if (sceneLoaded != null) sceneLoaded(active, mode);
		}
		public static AsyncOperation LoadSceneAsync(string sceneName) { LoadScene(sceneName); return new AsyncOperation(); }
		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { LoadScene(sceneName, mode); return new AsyncOperation(); }
	}
}

namespace UnityEngine.Assertions
{
	public class AssertionException : Exception { public AssertionException(string message, string userMessage) : base(message + (userMessage != null ? " " + userMessage : "")) { } }
	// Failed assertions throw, as in a development build.
	public static class Assert
	{
		public static bool raiseExceptions = true;
		static void Fail(string m, string user) { if (raiseExceptions) throw new AssertionException(m, user); Debug.LogAssertion(m + " " + user); }
		public static void IsTrue(bool condition, string message = null) { if (!condition) Fail("Value was False", message); }
		public static void IsFalse(bool condition, string message = null) { if (condition) Fail("Value was True", message); }
		public static void IsNull(object value, string message = null) { if (value is Object ? (Object)value != null : value != null) Fail("Value was not Null", message); }
		public static void IsNotNull(object value, string message = null) { if (value is Object ? (Object)value == null : value == null) Fail("Value was Null", message); }
		public static void AreEqual<T>(T expected, T actual, string message = null) { if (!Equals(expected, actual)) Fail("Values are not equal. Expected: " + expected + " == " + actual, message); }
		public static void AreNotEqual<T>(T expected, T actual, string message = null) { if (Equals(expected, actual)) Fail("Values are equal. Expected: " + expected + " != " + actual, message); }
		public static void AreApproximatelyEqual(float expected, float actual, string message = null) { if (!Mathf.Approximately(expected, actual)) Fail("Values are not close enough.", message); }
	}
}

namespace UnityEditor
{
	// Editor-only scripts run in the player here, where the editor is absent.
	public static class EditorApplication
	{
		public static bool isPlaying { get { return true; } set { if (!value) UnityEngine.Application.Quit(); } }
		public static bool isPaused { get; set; }
	}
}
