// Replacement for the iTween tweening scripts (iTween, and iTweeniGUI for iGUI elements), written from their
// callers in 001 (ui.common.Animatable, Animatable5 and their subclasses): ValueTo runs a value from "from" to
// "to" over "time" seconds on the player loop, eased by "easetype", and sends the messages "onstart",
// "onupdate" (with the current value) and "oncomplete" to the game object; "looptype" loop repeats it;
// Stop ends the tweens on an object. Values: float, int, Vector2, Vector3, Color, Rect.
using System;
using System.Collections;
using UnityEngine;

public class iTween
{
	public enum EaseType { linear, easeInOutQuad }
	public enum LoopType { none, loop }

	public static Hashtable Hash(params object[] args)
	{
		var h = new Hashtable(StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i + 1 < args.Length; i += 2) h[(string)args[i]] = args[i + 1];
		return h;
	}

	public static void ValueTo(GameObject target, Hashtable args)
	{
		var h = new Hashtable(args, StringComparer.OrdinalIgnoreCase);
		var tween = target.AddComponent<iTweenValue>();
		tween.args = h;
		// Without an easetype this stub runs the tween linearly, whereas iTween's default ease is
		// easeOutExpo; and only linear and easeInOutQuad exist here.
		if (h["easetype"] != null) tween.ease = Convert.ToInt32(h["easetype"]);
		if (h["looptype"] != null) tween.loop = Convert.ToInt32(h["looptype"]) != 0;
	}

	public static void Stop(GameObject target)
	{
		foreach (var t in target.GetComponents<iTweenValue>()) { t.enabled = false; UnityEngine.Object.Destroy(t); }
	}
}

public class iTweeniGUI : iTween { }

// The running tween: one component per ValueTo on the target object.
public class iTweenValue : MonoBehaviour
{
	internal Hashtable args;
	internal int ease;
	internal bool loop;
	float elapsed;
	bool started;

	void Update()
	{
		if (!started) { started = true; Send("onstart", null); }
		float time = args["time"] != null ? Convert.ToSingle(args["time"]) : 1f;
		bool unscaled = args["ignoretimescale"] is bool && (bool)args["ignoretimescale"];
		elapsed += unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
		float t = time <= 0f ? 1f : Mathf.Clamp01(elapsed / time);
		Send("onupdate", Lerp(args["from"], args["to"], ease == (int)iTween.EaseType.easeInOutQuad ? EaseInOutQuad(t) : t));
		if (t < 1f) return;
		if (loop) { elapsed = 0f; return; }
		enabled = false;
		Destroy(this);
		Send("oncomplete", null);
	}

	void Send(string key, object value)
	{
		var name = args[key] as string;
		if (!string.IsNullOrEmpty(name)) gameObject.SendMessage(name, value, SendMessageOptions.DontRequireReceiver);
	}

	static float EaseInOutQuad(float t) { return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t); }

	static object Lerp(object from, object to, float t)
	{
		if (from is int) return Mathf.RoundToInt(Mathf.Lerp((int)from, Convert.ToSingle(to), t));
		if (from is Vector2) return Vector2.Lerp((Vector2)from, (Vector2)to, t);
		if (from is Vector3) return Vector3.Lerp((Vector3)from, (Vector3)to, t);
		if (from is Color) return Color.Lerp((Color)from, (Color)to, t);
		if (from is Rect)
		{
			Rect a = (Rect)from, b = (Rect)to;
			return new Rect(Mathf.Lerp(a.x, b.x, t), Mathf.Lerp(a.y, b.y, t), Mathf.Lerp(a.width, b.width, t), Mathf.Lerp(a.height, b.height, t));
		}
		return Mathf.Lerp(Convert.ToSingle(from), Convert.ToSingle(to), t);
	}
}
