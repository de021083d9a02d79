// Stand-in for the Unity engine (a host these machines lack): UnityEngine.UI layout components. They hold their
// settings; LayoutRebuilder stacks a layout group's children along its axis and sizes fitted content.
using System;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public interface ILayoutElement
	{
		float minWidth { get; }
		float preferredWidth { get; }
		float flexibleWidth { get; }
		float minHeight { get; }
		float preferredHeight { get; }
		float flexibleHeight { get; }
		int layoutPriority { get; }
	}
	public interface ILayoutIgnorer { bool ignoreLayout { get; } }

	public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
	{
		public virtual bool ignoreLayout { get; set; }
		public virtual float minWidth { get; set; } = -1f;
		public virtual float minHeight { get; set; } = -1f;
		public virtual float preferredWidth { get; set; } = -1f;
		public virtual float preferredHeight { get; set; } = -1f;
		public virtual float flexibleWidth { get; set; } = -1f;
		public virtual float flexibleHeight { get; set; } = -1f;
		public virtual int layoutPriority { get; set; } = 1;
	}

	public abstract class LayoutGroup : UIBehaviour
	{
		public RectOffset padding { get; set; } = new RectOffset();
		public TextAnchor childAlignment { get; set; }
		public RectTransform rectTransform { get { return transform as RectTransform; } }
		/// <summary>
		/// These four do nothing in this stub, unlike Unity, where they compute the group's sizes
		/// and place its children; here only LayoutRebuilder's call to Arrange moves anything.
		/// </summary>
		public virtual void CalculateLayoutInputHorizontal() { }
		public virtual void CalculateLayoutInputVertical() { }
		public virtual void SetLayoutHorizontal() { }
		public virtual void SetLayoutVertical() { }
		internal abstract void Arrange();
	}

	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
		public float spacing { get; set; }
		public bool childForceExpandWidth { get; set; } = true;
		public bool childForceExpandHeight { get; set; } = true;
		public bool childControlWidth { get; set; } = true;
		public bool childControlHeight { get; set; } = true;
		public bool childScaleWidth { get; set; }
		public bool childScaleHeight { get; set; }
		protected abstract int Axis { get; }
		// Lays the active children one after another from the top-left corner along the group's axis.
		internal override void Arrange()
		{
			float pos = Axis == 0 ? padding.left : padding.top;
			foreach (Transform t in transform)
			{
				var c = t as RectTransform; if (c == null || !c.gameObject.activeInHierarchy) continue;
				var ig = c.GetComponent<ILayoutIgnorer>(); if (ig != null && ig.ignoreLayout) continue;
				var size = new Vector2(LayoutUtility.GetPreferredWidth(c), LayoutUtility.GetPreferredHeight(c));
				c.anchorMin = c.anchorMax = new Vector2(0f, 1f);
				// Only the size along the axis is set; the cross-axis size, childAlignment, the
				// force-expand and scale flags and flexible sizes play no part, unlike Unity.
				if (Axis == 0) { if (childControlWidth) c.sizeDelta = new Vector2(size.x, c.sizeDelta.y); c.anchoredPosition = new Vector2(pos + c.pivot.x * c.sizeDelta.x, -padding.top - (1f - c.pivot.y) * c.sizeDelta.y); pos += c.sizeDelta.x + spacing; }
				else { if (childControlHeight) c.sizeDelta = new Vector2(c.sizeDelta.x, size.y); c.anchoredPosition = new Vector2(padding.left + c.pivot.x * c.sizeDelta.x, -pos - (1f - c.pivot.y) * c.sizeDelta.y); pos += c.sizeDelta.y + spacing; }
			}
		}
	}
	public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override int Axis { get { return 0; } } }
	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override int Axis { get { return 1; } } }

	public class GridLayoutGroup : LayoutGroup
	{
		public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
		public enum Axis { Horizontal, Vertical }
		public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
		public Corner startCorner { get; set; }
		public Axis startAxis { get; set; }
		public Vector2 cellSize { get; set; } = new Vector2(100, 100);
		public Vector2 spacing { get; set; }
		public Constraint constraint { get; set; }
		public int constraintCount { get; set; } = 2;
		internal override void Arrange()
		{
			var rt = rectTransform; float width = rt != null ? rt.rect.width - padding.horizontal : 0f;
			int cols = constraint == Constraint.FixedColumnCount ? constraintCount : Mathf.Max(1, Mathf.FloorToInt((width + spacing.x) / (cellSize.x + spacing.x)));
			int i = 0;
			foreach (Transform t in transform)
			{
				// Children marked ignoreLayout are still placed, and startCorner, startAxis,
				// FixedRowCount and childAlignment are not used, unlike Unity.
				var c = t as RectTransform; if (c == null || !c.gameObject.activeInHierarchy) continue;
				c.anchorMin = c.anchorMax = new Vector2(0f, 1f); c.sizeDelta = cellSize;
				c.anchoredPosition = new Vector2(padding.left + i % cols * (cellSize.x + spacing.x) + c.pivot.x * cellSize.x, -padding.top - i / cols * (cellSize.y + spacing.y) - (1f - c.pivot.y) * cellSize.y);
				i++;
			}
		}
	}

	public class ContentSizeFitter : UIBehaviour
	{
		public enum FitMode { Unconstrained, MinSize, PreferredSize }
		public FitMode horizontalFit { get; set; }
		public FitMode verticalFit { get; set; }
		public virtual void SetLayoutHorizontal() { Fit(0); }
		public virtual void SetLayoutVertical() { Fit(1); }
		internal void Fit(int axis)
		{
			var rt = transform as RectTransform; var mode = axis == 0 ? horizontalFit : verticalFit; if (rt == null || mode == FitMode.Unconstrained) return;
			// MinSize fits to the preferred size as well, unlike Unity, which uses the minimum
			// size in that mode.
			rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, axis == 0 ? LayoutUtility.GetPreferredWidth(rt) : LayoutUtility.GetPreferredHeight(rt));
		}
	}

	public static class LayoutUtility
	{
		// A LayoutElement's setting first, then a group's children stacked, then a Text's or an Image's own size, else the rect.
		static float Preferred(RectTransform rt, int axis)
		{
			// Only the first enabled LayoutElement counts, unlike Unity, which combines every
			// layout element on the object by layoutPriority and takes the largest value.
			var le = rt.GetComponents<LayoutElement>().FirstOrDefault(l => l.enabled);
			if (le != null && (axis == 0 ? le.preferredWidth : le.preferredHeight) >= 0f) return axis == 0 ? le.preferredWidth : le.preferredHeight;
			var g = rt.GetComponent<HorizontalOrVerticalLayoutGroup>();
			if (g != null)
			{
				bool along = g is HorizontalLayoutGroup ? axis == 0 : axis == 1;
				var kids = rt.Cast<Transform>().OfType<RectTransform>().Where(c => c.gameObject.activeInHierarchy).ToList();
				float pad = axis == 0 ? g.padding.horizontal : g.padding.vertical;
				if (kids.Count == 0) return pad;
				return along ? kids.Sum(c => Preferred(c, axis)) + g.spacing * (kids.Count - 1) + pad : kids.Max(c => Preferred(c, axis)) + pad;
			}
			var text = rt.GetComponent<Text>(); if (text != null) return axis == 0 ? text.preferredWidth : text.preferredHeight;
			var img = rt.GetComponent<Image>(); if (img != null && img.overrideSprite != null) return axis == 0 ? img.preferredWidth : img.preferredHeight;
			return rt.rect.size[axis];
		}
		public static float GetPreferredWidth(RectTransform rect) { return Preferred(rect, 0); }
		public static float GetPreferredHeight(RectTransform rect) { return Preferred(rect, 1); }
		public static float GetPreferredSize(RectTransform rect, int axis) { return Preferred(rect, axis); }
		/// <summary>
		/// Min and flexible sizes come only from a LayoutElement, enabled or not, else 0, unlike
		/// Unity, which also asks layout groups.
		/// </summary>
		public static float GetMinWidth(RectTransform rect) { var le = rect.GetComponent<LayoutElement>(); return le != null && le.minWidth >= 0f ? le.minWidth : 0f; }
		public static float GetMinHeight(RectTransform rect) { var le = rect.GetComponent<LayoutElement>(); return le != null && le.minHeight >= 0f ? le.minHeight : 0f; }
		public static float GetFlexibleWidth(RectTransform rect) { var le = rect.GetComponent<LayoutElement>(); return le != null && le.flexibleWidth >= 0f ? le.flexibleWidth : 0f; }
		public static float GetFlexibleHeight(RectTransform rect) { var le = rect.GetComponent<LayoutElement>(); return le != null && le.flexibleHeight >= 0f ? le.flexibleHeight : 0f; }
	}

	public static class LayoutRebuilder
	{
		public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
		{
			if (layoutRoot == null) return;
			foreach (Transform c in layoutRoot) if (c is RectTransform) ForceRebuildLayoutImmediate((RectTransform)c);
			foreach (var g in layoutRoot.GetComponents<LayoutGroup>()) if (g.enabled) g.Arrange();
			foreach (var f in layoutRoot.GetComponents<ContentSizeFitter>()) if (f.enabled) { f.Fit(0); f.Fit(1); }
		}
		/// <summary>
		/// Rebuilds at once, unlike Unity, which queues the rebuild for the next canvas update.
		/// </summary>
		public static void MarkLayoutForRebuild(RectTransform rect) { ForceRebuildLayoutImmediate(rect); }
	}

	public class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } = true; public RectTransform rectTransform { get { return transform as RectTransform; } } }
	public class RectMask2D : UIBehaviour { public RectTransform rectTransform { get { return transform as RectTransform; } } }
	public class CanvasScaler : UIBehaviour
	{
		public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
		public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
		public ScaleMode uiScaleMode { get; set; }
		public float scaleFactor { get; set; } = 1f;
		public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
		public ScreenMatchMode screenMatchMode { get; set; }
		public float matchWidthOrHeight { get; set; }
		public float referencePixelsPerUnit { get; set; } = 100f;
	}
	public class GraphicRaycaster : UIBehaviour
	{
		public enum BlockingObjects { None, TwoD, ThreeD, All }
		public bool ignoreReversedGraphics { get; set; } = true;
		public BlockingObjects blockingObjects { get; set; }
	}
	public abstract class BaseMeshEffect : UIBehaviour { }
	public class Shadow : BaseMeshEffect { public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f); public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f); public bool useGraphicAlpha { get; set; } = true; }
	public class Outline : Shadow { }
}
