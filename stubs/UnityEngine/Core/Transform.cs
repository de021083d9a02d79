// Stand-in for the Unity engine (a host these machines lack): Transform hierarchy (local TRS, world values
// through the parents' matrices) and RectTransform (anchors, pivot, size, rect inside the parent's rect).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal readonly List<Transform> m_children = new List<Transform>();
		Transform m_parent;
		Vector3 m_localPosition = Vector3.zero, m_localScale = Vector3.one;
		Quaternion m_localRotation = Quaternion.identity;

		internal Transform() { }
		internal void CopyFrom(Transform o)
		{
			m_localPosition = o.m_localPosition; m_localRotation = o.m_localRotation; m_localScale = o.m_localScale;
			m_parent = o.m_parent; m_children.AddRange(o.m_children);
			foreach (var c in m_children) c.m_parent = this;
			if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(o)] = this;
		}

		public bool hasChanged { get; set; }
		void Changed() { hasChanged = true; }
		public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; Changed(); } }
		public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value.normalized; Changed(); } }
		public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; Changed(); } }
		public Vector3 localEulerAngles { get { return m_localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
		public Vector3 position
		{
			get { return m_parent == null ? m_localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition); }
			set { localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
		}
		public Quaternion rotation
		{
			get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
			set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
		}
		public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
		public Vector3 lossyScale { get { return m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); } }
		public Matrix4x4 localToWorldMatrix { get { var m = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale); return m_parent == null ? m : m_parent.localToWorldMatrix * m; } }
		public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
		public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
		public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }
		public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }

		public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
		public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
		public int childCount { get { return m_children.Count; } }
		public Transform GetChild(int index) { return m_children[index]; }
		/// <summary>
		/// Enumerates a copy of the child list taken at the call, so reparenting or destroying
		/// children inside a foreach does not skip any of them; Unity's enumerator reads the live
		/// children by index, where removing a child during the loop skips the next one.
		/// </summary>
		public IEnumerator GetEnumerator() { return m_children.ToList().GetEnumerator(); }
		public void SetParent(Transform p) { SetParent(p, true); }
		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (p == m_parent) return;
			for (var a = p; a != null; a = a.m_parent) if (a == this) { Debug.LogError("SetParent: a transform cannot be its own ancestor"); return; }
			Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
			if (m_parent != null) m_parent.m_children.Remove(this);
			m_parent = (object)p == null || p.m_destroyed ? null : p;
			if (m_parent != null) m_parent.m_children.Add(this);
			if (worldPositionStays)
			{
				position = pos; rotation = rot;
				var ps = m_parent == null ? Vector3.one : m_parent.lossyScale;
				localScale = new Vector3(ps.x != 0f ? scale.x / ps.x : scale.x, ps.y != 0f ? scale.y / ps.y : scale.y, ps.z != 0f ? scale.z / ps.z : scale.z);
			}
			Changed();
			if (gameObject != null) gameObject.RefreshActive();
		}
		public void DetachChildren() { foreach (var c in m_children.ToArray()) c.SetParent(null, true); }
		public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }
		/// <summary>
		/// A transform with no parent always reports index 0 in this stub, unlike Unity, which
		/// gives a root object its position among the scene's root objects.
		/// </summary>
		public int GetSiblingIndex() { return m_parent == null ? 0 : m_parent.m_children.IndexOf(this); }
		public void SetSiblingIndex(int index)
		{
			// Without a parent this returns and changes nothing, so SetAsFirstSibling and
			// SetAsLastSibling do nothing on a root here, unlike Unity, which reorders root
			// objects within their scene.
			if (m_parent == null) return;
			var l = m_parent.m_children; l.Remove(this); l.Insert(Mathf.Clamp(index, 0, l.Count), this);
		}
		public void SetAsFirstSibling() { SetSiblingIndex(0); }
		public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
		// A path of child names separated by '/', inactive children included.
		public Transform Find(string n)
		{
			var t = this;
			foreach (var part in n.Split('/'))
			{
				if (part == "") continue;
				t = part == ".." ? t.m_parent : t.m_children.FirstOrDefault(c => c.name == part);
				if (t == null) return null;
			}
			return t;
		}
		[Obsolete] public Transform FindChild(string n) { return Find(n); }

		public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
		public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }
		public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
		public Vector3 InverseTransformPoint(float x, float y, float z) { return InverseTransformPoint(new Vector3(x, y, z)); }
		public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
		public Vector3 TransformDirection(float x, float y, float z) { return TransformDirection(new Vector3(x, y, z)); }
		public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
		public Vector3 InverseTransformDirection(float x, float y, float z) { return InverseTransformDirection(new Vector3(x, y, z)); }
		public Vector3 TransformVector(Vector3 v) { return localToWorldMatrix.MultiplyVector(v); }
		public Vector3 InverseTransformVector(Vector3 v) { return worldToLocalMatrix.MultiplyVector(v); }

		public void Translate(Vector3 t) { Translate(t, Space.Self); }
		public void Translate(Vector3 t, Space relativeTo) { position += relativeTo == Space.World ? t : TransformDirection(t); }
		public void Translate(float x, float y, float z) { Translate(new Vector3(x, y, z), Space.Self); }
		public void Translate(float x, float y, float z, Space relativeTo) { Translate(new Vector3(x, y, z), relativeTo); }
		public void Translate(Vector3 t, Transform relativeTo) { position += relativeTo != null ? relativeTo.TransformDirection(t) : t; }
		public void Rotate(Vector3 euler) { Rotate(euler, Space.Self); }
		public void Rotate(Vector3 euler, Space relativeTo)
		{
			var q = Quaternion.Euler(euler);
			if (relativeTo == Space.Self) localRotation = m_localRotation * q;
			else rotation = q * rotation;
		}
		public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z), Space.Self); }
		public void Rotate(float x, float y, float z, Space relativeTo) { Rotate(new Vector3(x, y, z), relativeTo); }
		public void Rotate(Vector3 axis, float angle) { Rotate(axis, angle, Space.Self); }
		public void Rotate(Vector3 axis, float angle, Space relativeTo)
		{
			if (relativeTo == Space.Self) localRotation = m_localRotation * Quaternion.AngleAxis(angle, axis);
			else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
		}
		public void RotateAround(Vector3 point, Vector3 axis, float angle)
		{
			var q = Quaternion.AngleAxis(angle, axis);
			position = point + q * (position - point);
			rotation = q * rotation;
		}
		public void LookAt(Transform target) { LookAt(target.position, Vector3.up); }
		public void LookAt(Transform target, Vector3 worldUp) { LookAt(target.position, worldUp); }
		public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }
		public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp); }
		public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
	}

	public sealed class RectTransform : Transform
	{
		Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f), m_sizeDelta = new Vector2(100f, 100f);
		public enum Edge { Left, Right, Top, Bottom }
		public enum Axis { Horizontal, Vertical }

		public Vector2 anchorMin { get { return m_anchorMin; } set { var p = anchoredPosition; m_anchorMin = value; anchoredPosition = p; } }
		public Vector2 anchorMax { get { return m_anchorMax; } set { var p = anchoredPosition; m_anchorMax = value; anchoredPosition = p; } }
		public Vector2 pivot { get { return m_pivot; } set { m_pivot = value; } }
		public Vector2 sizeDelta { get { return m_sizeDelta; } set { m_sizeDelta = value; } }
		Rect ParentRect { get { var p = parent as RectTransform; return p != null ? p.rect : new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height); } }
		// Where the anchors put the pivot, in the parent's local space.
		Vector2 AnchorReference { get { var pr = ParentRect; var a = m_anchorMin + Vector2.Scale(m_anchorMax - m_anchorMin, m_pivot); return pr.position + Vector2.Scale(pr.size, a); } }
		public Vector2 anchoredPosition { get { return (Vector2)localPosition - AnchorReference; } set { var r = AnchorReference; localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); } }
		public Vector3 anchoredPosition3D { get { var a = anchoredPosition; return new Vector3(a.x, a.y, localPosition.z); } set { anchoredPosition = value; localPosition = new Vector3(localPosition.x, localPosition.y, value.z); } }
		public Rect rect
		{
			// A root canvas drawn over the screen covers the screen.
			get { if (parent == null) { var c = GetComponent<Canvas>(); if (c != null && c.renderMode != RenderMode.WorldSpace) return new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height); } var size = Vector2.Scale(ParentRect.size, m_anchorMax - m_anchorMin) + m_sizeDelta; return new Rect(-Vector2.Scale(m_pivot, size), size); }
		}
		public Vector2 offsetMin
		{
			get { return anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot); }
			set { var d = value - offsetMin; m_sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - m_pivot); }
		}
		public Vector2 offsetMax
		{
			get { return anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot); }
			set { var d = value - offsetMax; m_sizeDelta += d; anchoredPosition += Vector2.Scale(d, m_pivot); }
		}
		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			int i = (int)axis; var parentSize = ParentRect.size; var sd = m_sizeDelta;
			sd[i] = size - parentSize[i] * (m_anchorMax[i] - m_anchorMin[i]); sizeDelta = sd;
		}
		public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
		{
			int i = edge == Edge.Left || edge == Edge.Right ? 0 : 1; bool end = edge == Edge.Right || edge == Edge.Top;
			var amin = m_anchorMin; var amax = m_anchorMax; amin[i] = amax[i] = end ? 1f : 0f; m_anchorMin = amin; m_anchorMax = amax;
			var sd = m_sizeDelta; sd[i] = size; m_sizeDelta = sd;
			var ap = anchoredPosition; ap[i] = end ? -inset - size * (1f - m_pivot[i]) : inset + size * m_pivot[i]; anchoredPosition = ap;
		}
		public void GetLocalCorners(Vector3[] corners)
		{
			var r = rect;
			corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax); corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
		}
		public void GetWorldCorners(Vector3[] corners) { GetLocalCorners(corners); var m = localToWorldMatrix; for (int i = 0; i < 4; i++) corners[i] = m.MultiplyPoint3x4(corners[i]); }
		/// <summary>
		/// Empty in this stub, unlike Unity, where it recalculates the cached rect data. Here rect,
		/// corners and anchoredPosition are computed again on every read, so there is no cache to
		/// refresh.
		/// </summary>
		public void ForceUpdateRectTransforms() { }
	}
}
