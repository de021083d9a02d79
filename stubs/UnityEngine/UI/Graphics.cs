// Stand-in for the Unity engine (a host these machines lack): UnityEngine.UI graphics (Image, RawImage, Text)
// hold their data; Text measures its preferred size with the stand-in font metrics. Nothing renders.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	[RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
	public abstract class Graphic : UIBehaviour
	{
		static Material s_default;
		Material m_material;
		Color m_color = Color.white;
		public virtual Color color { get { return m_color; } set { m_color = value; SetVerticesDirty(); } }
		public virtual Material material { get { return m_material ?? defaultMaterial; } set { m_material = value; } }
		public virtual Material defaultMaterial { get { return s_default ?? (s_default = new Material(Shader.Find("UI/Default"))); } }
		public virtual Material materialForRendering { get { return material; } }
		public virtual Texture mainTexture { get { return null; } }
		public bool raycastTarget { get; set; } = true;
		public RectTransform rectTransform { get { return transform as RectTransform; } }
		public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }
		public CanvasRenderer canvasRenderer { get { return GetComponent<CanvasRenderer>(); } }
		/// <summary>
		/// Sibling index of the transform in this stub, unlike Unity, which gives the graphic's
		/// depth among everything its canvas draws, or -1 when it is not drawn.
		/// </summary>
		public int depth { get { return transform.GetSiblingIndex(); } }
		public bool dirty { get; private set; }
		public virtual void SetAllDirty() { dirty = true; }
		public virtual void SetVerticesDirty() { dirty = true; }
		public virtual void SetLayoutDirty() { dirty = true; }
		public virtual void SetMaterialDirty() { dirty = true; }
		public virtual void Rebuild(CanvasUpdate update) { dirty = false; }
		public virtual void SetNativeSize() { }
		public Rect GetPixelAdjustedRect() { return rectTransform != null ? rectTransform.rect : new Rect(); }
		public virtual bool Raycast(Vector2 sp, Camera eventCamera) { return raycastTarget && isActiveAndEnabled; }
		// No tweening here: the target is reached at once.
		public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { if (canvasRenderer != null) canvasRenderer.SetColor(useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, canvasRenderer.GetAlpha())); }
		/// <summary>
		/// useRGB is ignored, so the colour channels always change, unlike Unity, which leaves them
		/// as they are when useRGB is false.
		/// </summary>
		public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB) { CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha); }
		public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { if (canvasRenderer != null) canvasRenderer.SetAlpha(alpha); }
	}
	public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender }

	public abstract class MaskableGraphic : Graphic
	{
		public bool maskable { get; set; } = true;
		public bool isMaskingGraphic { get; set; }
	}

	public class Image : MaskableGraphic
	{
		public enum Type { Simple, Sliced, Tiled, Filled }
		public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
		public enum OriginHorizontal { Left, Right }
		public enum OriginVertical { Bottom, Top }
		Sprite m_sprite, m_override; float m_fillAmount = 1f;
		public Sprite sprite { get { return m_sprite; } set { m_sprite = value; SetAllDirty(); } }
		public Sprite overrideSprite { get { return m_override ?? m_sprite; } set { m_override = value; SetAllDirty(); } }
		public Type type { get; set; }
		public bool preserveAspect { get; set; }
		public bool fillCenter { get; set; } = true;
		public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
		public float fillAmount { get { return m_fillAmount; } set { m_fillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
		public bool fillClockwise { get; set; } = true;
		public int fillOrigin { get; set; }
		public float alphaHitTestMinimumThreshold { get; set; }
		public bool hasBorder { get { return overrideSprite != null && overrideSprite.border.sqrMagnitude > 0f; } }
		public override Texture mainTexture { get { return overrideSprite != null ? overrideSprite.texture : null; } }
		/// <summary>
		/// The sprite's raw pixel size for every image type, unlike Unity, which divides by the
		/// pixels-per-unit ratio and uses the border size for sliced or tiled images.
		/// </summary>
		public float preferredWidth { get { return overrideSprite != null ? overrideSprite.rect.width : 0f; } }
		public float preferredHeight { get { return overrideSprite != null ? overrideSprite.rect.height : 0f; } }
		/// <summary>
		/// Copies the sprite's pixel size unscaled, unlike Unity, which divides it by the sprite's
		/// pixels per unit over the canvas reference value.
		/// </summary>
		public override void SetNativeSize() { if (overrideSprite != null && rectTransform != null) { rectTransform.anchorMax = rectTransform.anchorMin; rectTransform.sizeDelta = overrideSprite.rect.size; } }
	}

	public class RawImage : MaskableGraphic
	{
		Texture m_texture;
		public Texture texture { get { return m_texture; } set { m_texture = value; SetAllDirty(); } }
		public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
		public override Texture mainTexture { get { return m_texture; } }
		public override void SetNativeSize() { if (m_texture != null && rectTransform != null) { rectTransform.anchorMax = rectTransform.anchorMin; rectTransform.sizeDelta = new Vector2(m_texture.width * uvRect.width, m_texture.height * uvRect.height); } }
	}

	public class Text : MaskableGraphic
	{
		string m_text = "";
		public virtual string text { get { return m_text; } set { if (m_text == (value ?? "")) return; m_text = value ?? ""; SetVerticesDirty(); SetLayoutDirty(); } }
		public Font font { get; set; }
		public int fontSize { get; set; } = 14;
		public FontStyle fontStyle { get; set; }
		public TextAnchor alignment { get; set; }
		public bool alignByGeometry { get; set; }
		public bool supportRichText { get; set; } = true;
		public bool resizeTextForBestFit { get; set; }
		public int resizeTextMinSize { get; set; } = 10;
		public int resizeTextMaxSize { get; set; } = 40;
		public HorizontalWrapMode horizontalOverflow { get; set; }
		public VerticalWrapMode verticalOverflow { get; set; }
		public float lineSpacing { get; set; } = 1f;
		/// <summary>
		/// Fixed at 1 in this stub, unlike Unity, which derives it from the canvas scale factor or,
		/// for a non-dynamic font, from the font's size.
		/// </summary>
		public float pixelsPerUnit { get { return 1f; } }
		public override Texture mainTexture { get { return font != null && font.material != null ? font.material.mainTexture : null; } }
		string Plain { get { return supportRichText ? System.Text.RegularExpressions.Regex.Replace(m_text, "</?(b|i|size|color|material|quad)(=[^>]*)?>", "") : m_text; } }
		public virtual float preferredWidth { get { float w = 0f; foreach (var l in Plain.Split('\n')) w = Mathf.Max(w, Font.TextWidth(l, fontSize)); return w; } }
		// Lines wrap at the rect's width unless the overflow is horizontal.
		public virtual float preferredHeight
		{
			get
			{
				float width = rectTransform != null ? rectTransform.rect.width : 0f; int lines = 0;
				foreach (var l in Plain.Split('\n')) lines += horizontalOverflow == HorizontalWrapMode.Wrap && width > 0f ? Mathf.Max(1, Mathf.CeilToInt(Font.TextWidth(l, fontSize) / width)) : 1;
				return lines * Font.LineHeight(fontSize) * lineSpacing;
			}
		}
		public virtual float minWidth { get { return 0f; } }
		public virtual float minHeight { get { return 0f; } }
		/// <summary>
		/// Builds a new generator on every read, unlike Unity, which keeps one per Text.
		/// </summary>
		public TextGenerator cachedTextGenerator { get { return new TextGenerator(this); } }
		public TextGenerator cachedTextGeneratorForLayout { get { return cachedTextGenerator; } }
		public TextGenerationSettings GetGenerationSettings(Vector2 extents) { return new TextGenerationSettings { font = font, fontSize = fontSize, fontStyle = fontStyle, generationExtents = extents, richText = supportRichText, lineSpacing = lineSpacing }; }
		public void FontTextureChanged() { SetAllDirty(); }
	}

	public struct TextGenerationSettings
	{
		public Font font; public int fontSize; public FontStyle fontStyle; public Vector2 generationExtents; public bool richText; public float lineSpacing;
		public TextAnchor textAnchor; public bool resizeTextForBestFit; public HorizontalWrapMode horizontalOverflow; public VerticalWrapMode verticalOverflow; public float scaleFactor;
	}
}

namespace UnityEngine
{
	// Counts lines and characters with the stand-in font metrics.
	public sealed class TextGenerator
	{
		readonly UI.Text m_text;
		public TextGenerator() { }
		internal TextGenerator(UI.Text text) { m_text = text; }
		public int lineCount { get { return m_text == null ? 0 : Mathf.Max(1, Mathf.RoundToInt(m_text.preferredHeight / (Font.LineHeight(m_text.fontSize) * m_text.lineSpacing))); } }
		public int characterCount { get { return m_text == null ? 0 : m_text.text.Length; } }
		public int characterCountVisible { get { return characterCount; } }
		public float GetPreferredWidth(string str, UI.TextGenerationSettings settings) { float w = 0f; foreach (var l in (str ?? "").Split('\n')) w = Mathf.Max(w, Font.TextWidth(l, settings.fontSize)); return w; }
		public float GetPreferredHeight(string str, UI.TextGenerationSettings settings)
		{
			int lines = 0; float width = settings.generationExtents.x;
			foreach (var l in (str ?? "").Split('\n')) lines += width > 0f ? Mathf.Max(1, Mathf.CeilToInt(Font.TextWidth(l, settings.fontSize) / width)) : 1;
			return lines * Font.LineHeight(settings.fontSize) * (settings.lineSpacing > 0f ? settings.lineSpacing : 1f);
		}
		/// <summary>
		/// Generates nothing and always returns true, unlike Unity, which builds the vertices and
		/// characters here.
		/// </summary>
		public bool Populate(string str, UI.TextGenerationSettings settings) { return true; }
	}
}
