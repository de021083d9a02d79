/*
 * Colours an Element by interaction state: passive when its interactive Area is missing or
 * inactive, hover while the mouse is over it, and normal otherwise. Styles come from serialized
 * StyleData, and each state also reapplies the shared texture, font and title. Changing
 * InteractiveArea moves the mouse and accessibility subscriptions to the new area. ColorsChanged
 * and FontChanged let other components follow each change that is applied.
 */
using UnityEngine;
using System;

namespace ui.common {
    [ExecuteInEditMode]
	[RequireComponent(typeof(Element))]
	public class StyleController : MonoBehaviour {
		private Area _interactiveArea;
		[SerializeField]
		protected StyleData _styleData = new StyleData();

		public Element VisibleElement { get; private set; }
		public Area InteractiveArea {
			get { return _interactiveArea; }
			set {
				if(_interactiveArea == value)
					return;

				// Unsubscribing before the swap stops the old area from calling back. Subscribe
				// then refreshes the style at once.
				UnSubscribe();
				_interactiveArea = value;
				Subscribe();
			}
		}

		public event Action<Color, Color> ColorsChanged;
		public event Action<Font, int> FontChanged;

		protected virtual void Awake() {
			VisibleElement = GetComponent<Element>();
		}

		protected virtual void Start() {
			// Defaults to the element itself. Assigning goes through the setter, whose Subscribe
			// already refreshes, so only the else branch refreshes explicitly.
			if(InteractiveArea == null)
				InteractiveArea = VisibleElement;
			else
				RefreshStyle();
		}

		private void OnChangeAccessibilityCallback(bool active) {
			RefreshStyle();
		}


		private void OnRefresh() {
			// Mouse over and mouse out both land here. An inactive area keeps its current style.
			if(! InteractiveArea.Active) return;

			RefreshStyle();
		}

		private void OnBecomeHot() {
			if(! InteractiveArea.Active || InteractiveArea.ignoreMouseOver) return;

			RefreshStyle();
		}

		private void OnMouseUp() {
			if(! InteractiveArea.Active || InteractiveArea.ignoreMouseOver) return;

			// Releasing the mouse shows the normal style even if the pointer is still over the
			// area. It stays that way until the next move or hot event.
			SetNormalStyle();
		}

		private void OnMouseMove(iGUI.iGUIElement caller) {
			if(caller.ignoreMouseOver) return;
			OnRefresh();
		}

		private void Subscribe() {
			if(InteractiveArea != null) {
				InteractiveArea.changeAccessibilityCallback += OnChangeAccessibilityCallback;
				InteractiveArea.mouseOverCallback += OnMouseMove;
				InteractiveArea.mouseOutCallback += OnMouseMove;
				InteractiveArea.onHot += OnBecomeHot;
				InteractiveArea.onMouseUp += OnMouseUp;
			}

			// Refreshes even when there is no area, which gives the passive style.
			RefreshStyle();
		}

		private void UnSubscribe() {
			if(InteractiveArea == null) return;

			InteractiveArea.changeAccessibilityCallback -= OnChangeAccessibilityCallback;
			InteractiveArea.mouseOverCallback -= OnMouseMove;
			InteractiveArea.mouseOutCallback -= OnMouseMove;
			InteractiveArea.onHot -= OnBecomeHot;
			InteractiveArea.onMouseUp -= OnMouseUp;
		}

#region styleData
		[System.Serializable]
		public class StyleSet {
			public Color background = Color.white;

			public Color text = Color.white;
		}

		[System.Serializable]
		public class StyleData {
			public string title = null;
			public Font font = null;
			public int fontsize;

			public Texture2D texture;
			public bool forceUpdateTexture;

			public StyleSet normal = new StyleSet();
			public StyleSet hover = new StyleSet();
			public StyleSet passive = new StyleSet();
		}

		public virtual StyleData styleData {
			get { return _styleData; }
		}

		public string GetText() {
			return styleData.title;
		}

		public void SetText(string str) {
			styleData.title = str;
		}
#endregion

#region style controling

		protected void SetTexture(Texture2D texture) {
			if(VisibleElement == null) return;
			VisibleElement.Image = texture;
		}

		protected void SetColor(Color labelColor, Color backgroundColor) {
			if(VisibleElement == null) return;

			VisibleElement.labelColor = labelColor;
			VisibleElement.backgroundColor = backgroundColor;
			// Style.normal.textColor is forced to white on every call, overwriting any colour set
			// on the style directly.
			VisibleElement.Style.normal.textColor = Color.white;

			if(ColorsChanged != null)
				ColorsChanged(labelColor, backgroundColor);
		}

		protected void SetFont(Font font, int fontSize) {
			if(VisibleElement == null) return;

			VisibleElement.Style.font = font;
			VisibleElement.Style.fontSize = fontSize;

			if(FontChanged != null)
				FontChanged(font, fontSize);
		}

		protected void SetStyle(StyleSet set) {
			SetColor(set.text, set.background);
		}

		protected  void SetTitle(string title) {
			if(VisibleElement == null) return;

			VisibleElement.Title = title;
		}

		protected virtual  void SetNormalStyle() {
			SetStyle(styleData.normal);
			// forceUpdateTexture lets a null texture be applied, which clears the image; otherwise
			// a missing texture leaves the current one. A null font or an empty title likewise
			// leaves the element's current value.
			if(styleData.texture != null || styleData.forceUpdateTexture)
				SetTexture(styleData.texture);

			if(styleData.font != null)
				SetFont(styleData.font, styleData.fontsize);

			if(!string.IsNullOrEmpty(styleData.title))
				SetTitle(styleData.title);
		}

		protected virtual void SetHoverStyle() {
			SetStyle(styleData.hover);
			if(styleData.texture != null || styleData.forceUpdateTexture)
				SetTexture(styleData.texture);

			if(styleData.font != null)
				SetFont(styleData.font, styleData.fontsize);

			if(!string.IsNullOrEmpty(styleData.title))
				SetTitle(styleData.title);
		}

		protected virtual void SetPassiveStyle() {
			SetStyle(styleData.passive);
			if(styleData.texture != null || styleData.forceUpdateTexture)
				SetTexture(styleData.texture);

			if(styleData.font != null)
				SetFont(styleData.font, styleData.fontsize);

			if(!string.IsNullOrEmpty(styleData.title))
				SetTitle(styleData.title);
		} 
#endregion

		public void RefreshStyle() {
			// Order matters: inactivity is checked before hover, so an inactive area under the
			// mouse stays passive.
			if(InteractiveArea == null || !InteractiveArea.Active)
				SetPassiveStyle();
			else if(InteractiveArea.isMouseOver)
				SetHoverStyle();
			else
				SetNormalStyle();
		}

		/// <summary>
		/// Stores the colours in StyleData and reapplies them through OnValidate, so they survive
		/// later refreshes.
		/// </summary>
		public virtual void UpdateColors(ColorSet background, ColorSet text) {
			_styleData.normal.background = background.normalColor;
			_styleData.hover.background = background.hoverColor;
			_styleData.passive.background = background.passiveColor;

			_styleData.normal.text = text.normalColor;
			_styleData.hover.text = text.hoverColor;
			_styleData.passive.text = text.passiveColor;

			OnValidate();
		}

		/// <summary>
		/// Applies the font directly without storing it. A later refresh reapplies styleData.font
		/// whenever that is set.
		/// </summary>
		public void UpdateFont(Font font, int fontSize) {
			SetFont(font, fontSize);
		}

		/// <summary>
		/// Also runs in the editor. Before Awake, VisibleElement is null, so the style setters
		/// return early.
		/// </summary>
		protected virtual void OnValidate() {
			if(_styleData == null)
				_styleData = new StyleData();

			RefreshStyle();
		}
	}
}
