// Stand-in for the Unity engine (a host these machines lack): the player loop that the engine runs, driven by a
// host (example/Viewer, tests). One Step is one frame: Start, Update, Invoke, coroutines, LateUpdate, OnGUI,
// end-of-frame coroutines, deferred Destroy; Application.Quit ends Run after OnApplicationQuit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class PlayerLoopHost
	{
		class InvokeEntry { public MonoBehaviour owner; public string method; public float at, rate; }

		static readonly List<GameObject> gameObjects = new List<GameObject>();
		static readonly List<Component> components = new List<Component>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
		static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
		static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
		static readonly Queue<Event> events = new Queue<Event>();
		static int endOfFrames;
		static float fixedTime;
		static bool quitRequested;

		// Seconds per frame; 0 = the real clock (and Run paces frames to Application.targetFrameRate, or 60).
		public static float FixedDeltaTime { get; set; }
		public static bool HasQuit { get; private set; }
		public static bool InFrame { get; private set; }
		static int loopThread;
		// The thread that runs the frames (before the first frame, any thread counts as it).
		internal static bool OnLoopThread { get { return loopThread == 0 || loopThread == System.Threading.Thread.CurrentThread.ManagedThreadId; } }

		// The player's folder: Data (Application.dataPath) with Data/StreamingAssets, and beside it Persistent
		// (persistentDataPath, with the PlayerPrefs file) and Temp (temporaryCachePath).
		public static void SetDataFolder(string root)
		{
			root = Path.GetFullPath(root);
			Func<string, string> norm = p => p.Replace('\\', '/');
			Application.dataPath = norm(Path.Combine(root, "Data"));
			Application.streamingAssetsPath = norm(Path.Combine(root, "Data", "StreamingAssets"));
			Application.persistentDataPath = norm(Path.Combine(root, "Persistent"));
			Application.temporaryCachePath = norm(Path.Combine(root, "Temp"));
			foreach (var d in new[] { Application.streamingAssetsPath, Application.persistentDataPath, Application.temporaryCachePath }) Directory.CreateDirectory(d);
			PlayerPrefs.Load(Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"));
		}

		// Clears the scene, the clock, the input, the screen (1280x720) and the quit state (objects left behind count as destroyed).
		public static void Reset()
		{
			lock (gameObjects) { foreach (var g in gameObjects) g.m_destroyed = true; gameObjects.Clear(); }
			lock (components) { foreach (var c in components) c.m_destroyed = true; components.Clear(); }
			coroutines.Clear(); invokes.Clear(); destroyQueue.Clear(); events.Clear();
			quitRequested = HasQuit = false; Application.s_quitting = false; fixedTime = 0f; loopThread = 0;
			Time.Reset(); Input.Reset(); Screen.SetResolution(1280, 720, false);
		}

		/// <summary>Runs frames until Application.Quit or maxFrames (negative: no limit); returns the frames run.</summary>
		public static int Run(int maxFrames = -1)
		{
			int n = 0;
			var clock = System.Diagnostics.Stopwatch.StartNew();
			while (!HasQuit && (maxFrames < 0 || n < maxFrames))
			{
				double start = clock.Elapsed.TotalSeconds;
				Step(); n++;
				if (FixedDeltaTime <= 0f)
				{
					int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
					double left = 1.0 / fps - (clock.Elapsed.TotalSeconds - start);
					if (left > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(left));
				}
			}
			return n;
		}

		/// <summary>One frame of the player loop.</summary>
		public static void Step()
		{
			if (HasQuit) return;
			InFrame = true;
			loopThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
			try
			{
				Application.FlushLogs();
				Time.NextFrame(FixedDeltaTime);
				Input.NextFrame();
				lock (drawn) drawn.Clear();
				foreach (var b in Behaviours()) if (b.m_on && !b.m_started) { b.m_started = true; CallMessage(b, "Start", null); }
				for (fixedTime += Time.deltaTime; fixedTime >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f; fixedTime -= Time.fixedDeltaTime)
				{
					foreach (var b in Behaviours()) if (b.m_on && b.m_started) CallMessage(b, "FixedUpdate", null);
					ResumeCoroutines(false, true);
				}
				foreach (var b in Behaviours()) if (b.m_on && b.m_started) CallMessage(b, "Update", null);
				RunInvokes();
				ResumeCoroutines(false);
				foreach (var b in Behaviours()) if (b.m_on && b.m_started) CallMessage(b, "LateUpdate", null);
				Render();
				var frameEvents = new List<Event>(events); events.Clear();
				frameEvents.Add(new Event { type = EventType.Repaint, mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) });	// where the mouse is, in GUI space
				foreach (var e in frameEvents)
				{
					// The Layout pass runs before every event even for behaviours whose
					// useGUILayout is false, unlike Unity, which skips the layout phase for them.
					OnGUI(new Event { type = EventType.Layout, mousePosition = e.mousePosition });
					OnGUI(e);
				}
				Event.current = null;
				endOfFrames++;
				ResumeCoroutines(true);
				// Objects passed to Destroy stay alive through LateUpdate, OnPreCull, OnGUI and
				// end-of-frame coroutines, whereas Unity destroys them after the Update loop and
				// before rendering.
				ProcessDestroyQueue();
			}
			finally { InFrame = false; }
			if (quitRequested) Quit();
		}

		/// <summary>What the cameras drew this frame (Graphics.DrawMesh): nothing renders, the calls are kept.</summary>
		public struct DrawCall
		{
			public Mesh mesh;
			public Matrix4x4 matrix;
			public Material material;
			public Camera camera;
		}

		static readonly List<DrawCall> drawn = new List<DrawCall>();

		public static List<DrawCall> Drawn { get { lock (drawn) return new List<DrawCall>(drawn); } }

		internal static void Draw(Mesh mesh, Matrix4x4 matrix, Material material, Camera camera)
		{
			lock (drawn) drawn.Add(new DrawCall { mesh = mesh, matrix = matrix, material = material, camera = camera });
		}

		// Each enabled camera renders: the behaviours on its object hear OnPreCull (where meshes are drawn for it).
		static void Render()
		{
			foreach (var camera in LiveComponents().OfType<Camera>().Where(c => c.m_on).ToArray())
				foreach (var b in camera.GetComponents<MonoBehaviour>())
					if (b.m_on && b.m_started) CallMessage(b, "OnPreCull", null);
		}

		/// <summary>Tells every behaviour that the player lost or regained focus, or was paused (OnApplicationFocus/OnApplicationPause).</summary>
		public static void SetFocus(bool focused) { foreach (var b in Behaviours()) CallMessage(b, "OnApplicationFocus", focused); }
		public static void SetPaused(bool paused) { foreach (var b in Behaviours()) CallMessage(b, "OnApplicationPause", paused); }

		// Input events (mouse, keys) that the next frame passes to OnGUI before its repaint.
		public static void QueueEvent(Event e) { events.Enqueue(e); }

		static void OnGUI(Event e)
		{
			Event.current = e;
			GUIUtility.BeginEvent(true);
			foreach (var b in Behaviours()) if (b.m_on && b.m_started) { GUILayout.Reset(); CallMessage(b, "OnGUI", null); }
			GUIUtility.BeginEvent(false);
		}

		// The scene's lists are locked: the engine forbids touching the scene off its thread, some callers do anyway.
		static IEnumerable<MonoBehaviour> Behaviours() { lock (components) return components.OfType<MonoBehaviour>().ToArray().Where(b => !b.m_destroyed); }
		internal static IEnumerable<GameObject> LiveGameObjects() { lock (gameObjects) return gameObjects.Where(g => !g.m_destroyed).ToArray(); }
		internal static IEnumerable<Component> LiveComponents() { lock (components) return components.Where(c => !c.m_destroyed).ToArray(); }
		internal static void Register(GameObject go) { lock (gameObjects) gameObjects.Add(go); }
		internal static void Register(Component c) { lock (components) components.Add(c); }

		internal static void RequestQuit() { quitRequested = true; }
		/// <summary>Quits now, as closing the player window does: OnApplicationQuit, PlayerPrefs saved, every object destroyed.</summary>
		public static void Shutdown() { if (HasQuit) return; quitRequested = true; Quit(); }
		internal static void CancelQuit() { quitRequested = false; }
		static void Quit()
		{
			Application.s_quitting = true;
			foreach (var b in Behaviours()) CallMessage(b, "OnApplicationQuit", null);
			if (!quitRequested) { Application.s_quitting = false; return; }
			PlayerPrefs.Save();
			foreach (var go in LiveGameObjects().Where(g => g.transform.parent == null)) go.DestroyNow();
			coroutines.Clear(); invokes.Clear();
			HasQuit = true;
		}

		internal static void QueueDestroy(Object obj, float delay) { lock (destroyQueue) destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + delay)); }
		static void ProcessDestroyQueue()
		{
			List<KeyValuePair<Object, float>> due;
			lock (destroyQueue) { due = destroyQueue.Where(p => p.Value <= Time.time).ToList(); destroyQueue.RemoveAll(due.Contains); }
			foreach (var p in due) p.Key.DestroyNow();
			lock (gameObjects) gameObjects.RemoveAll(g => g.m_destroyed);
			lock (components) components.RemoveAll(c => c.m_destroyed);
		}

		// Finds an instance method by name in the type or its bases, whatever its access.
		internal static MethodInfo FindMethod(Type type, string name, int parameters)
		{
			string key = type.FullName + ":" + name + ":" + parameters;
			MethodInfo m;
			lock (methods) if (methods.TryGetValue(key, out m)) return m;
			for (var t = type; t != null && m == null; t = t.BaseType)
				m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.FirstOrDefault(x => x.Name == name && x.GetParameters().Length == parameters && !x.IsGenericMethod);
			lock (methods) return methods[key] = m;
		}

		// Calls a message (Awake, Update, ...) if the script has it; a message returning IEnumerator runs as a coroutine.
		internal static bool CallMessage(Behaviour target, string name, object arg)
		{
			var m = FindMethod(target.GetType(), name, 0);
			object[] args = null;
			if (m == null && arg != null) { m = FindMethod(target.GetType(), name, 1); args = new[] { arg }; }
			if (m == null) return false;
			try
			{
				var r = m.Invoke(target, args) as IEnumerator;
				// Any message that returns IEnumerator starts a coroutine, Update included,
				// whereas Unity allows this only for some messages such as Start and reports an
				// error for Update.
				if (r != null && target is MonoBehaviour) StartCoroutine((MonoBehaviour)target, r, name);
			}
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException, target); }
			return true;
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
		{
			if (routine == null) { Debug.LogError("StartCoroutine: routine is null"); return null; }
			if (owner.m_destroyed || owner.gameObject == null || !owner.gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
				return null;
			}
			var c = new Coroutine(owner, routine, methodName);
			coroutines.Add(c);
			Advance(c);
			return c;
		}

		// Runs the coroutine's top enumerator to its next yield; a yielded IEnumerator runs nested.
		static void Advance(Coroutine c)
		{
			while (!c.m_done)
			{
				var top = c.m_stack.Peek();
				bool moved;
				try { moved = top.MoveNext(); }
				catch (Exception e) { Debug.LogException(e, c.m_owner); Finish(c); return; }
				if (!moved) { c.m_stack.Pop(); if (c.m_stack.Count == 0) Finish(c); continue; }
				var y = top.Current;
				var nested = y as IEnumerator;
				if (nested != null) { c.m_stack.Push(nested); continue; }
				c.m_wait = y; c.m_waitFrame = Time.frameCount; c.m_waitEndOfFrame = endOfFrames;
				var ws = y as WaitForSeconds;
				if (ws != null) c.m_resumeAt = Time.time + ws.m_Seconds;
				return;
			}
		}
		static void Finish(Coroutine c) { c.m_done = true; coroutines.Remove(c); }

		static bool Ready(Coroutine c, bool endOfFrame, bool fixedStep)
		{
			var w = c.m_wait;
			if (fixedStep) return w is WaitForFixedUpdate;
			if (w is WaitForEndOfFrame) return endOfFrame && c.m_waitEndOfFrame < endOfFrames;
			if (endOfFrame) return false;
			if (w is Coroutine) return ((Coroutine)w).m_done;
			if (w is AsyncOperation) return ((AsyncOperation)w).isDone;
			if (w is WaitForSeconds) return Time.time >= c.m_resumeAt && Time.frameCount > c.m_waitFrame;
			return Time.frameCount > c.m_waitFrame;
		}

		static void ResumeCoroutines(bool endOfFrame, bool fixedStep = false)
		{
			foreach (var c in coroutines.ToArray())
				if (!c.m_done && !c.m_owner.m_destroyed && Ready(c, endOfFrame, fixedStep)) Advance(c);
		}

		internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
		{
			foreach (var c in coroutines.Where(c => c.m_owner == (object)owner && which(c)).ToArray()) Finish(c);
		}
		internal static void StopCoroutinesOf(MonoBehaviour owner) { StopCoroutines(owner, c => true); }
		internal static void StopCoroutinesOf(GameObject go)
		{
			foreach (var c in coroutines.Where(c => c.m_owner.m_gameObject == (object)go).ToArray()) Finish(c);
		}

		internal static void AddInvoke(MonoBehaviour owner, string method, float time, float rate)
		{
			invokes.Add(new InvokeEntry { owner = owner, method = method, at = Time.time + time, rate = rate });
		}
		internal static void CancelInvoke(MonoBehaviour owner, string method) { invokes.RemoveAll(i => i.owner == (object)owner && (method == null || i.method == method)); }
		internal static bool IsInvoking(MonoBehaviour owner, string method) { return invokes.Any(i => i.owner == (object)owner && (method == null || i.method == method)); }
		static void RunInvokes()
		{
			foreach (var i in invokes.ToArray())
			{
				if (i.owner.m_destroyed) { invokes.Remove(i); continue; }
				if (i.at > Time.time || !invokes.Contains(i) || !i.owner.gameObject.activeInHierarchy) continue;
				if (i.rate > 0f) i.at += i.rate; else invokes.Remove(i);
				if (!CallMessage(i.owner, i.method, null)) Debug.LogError("Trying to Invoke method: " + i.owner.GetType().Name + "." + i.method + " couldn't be called.");
			}
		}
	}
}
