/*
 * A self-drawn text element whose title passes through a chain of properties. Title raises
 * TitleChanged; TitleSilence stores the raw text; LocalazedText localizes it unless
 * shouldBeLocalized is off; VisibleText clips it to the rect and writes it into the label. Tooltip
 * follows a shorter chain into label.tooltip. Start fills in the title and tooltip from the
 * serialized label and subscribes to language changes.
 */
using System;
using Daltalia.Localization;
using UnityEngine;
using aux;

namespace ui.common
{
	[ExecuteInEditMode]
	public class Element : Area
	{
		public event Action<string> TitleChanged;
		
		public event Action<string> OnLocalizedTitleWasChanged;
		
		public event Action<Texture2D> ImageChanged;
		
		public virtual string TitleSilence
		{
			get
			{
				return _title;
			}
			set
			{
				// Each stage returns early on an unchanged value, so later setters and events fire
				// only on real changes.
				if (_title == value)
				{
					return;
				}
				_title = value;
				LocalazedText = _title;
				if (updateTooltip)
				{
					// The tooltip takes the raw title, and the Tooltip setter localizes it.
					Tooltip = value;
				}
			}
		}
		
		public virtual string Title
		{
			get
			{
				return TitleSilence;
			}
			set
			{
				if (TitleSilence == value)
				{
					return;
				}
				TitleSilence = value;
				if (this.TitleChanged != null)
				{
					this.TitleChanged(_title);
				}
			}
		}
		
		public string LocalazedText
		{
			get
			{
				return _localizedText;
			}
			protected set
			{
				var localazedText = shouldBeLocalized ? Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Localize(value, FullName) : value;
				if (_localizedText == localazedText)
				{
					return;
				}
				_localizedText = localazedText;
				VisibleText = _localizedText;
				if (this.OnLocalizedTitleWasChanged != null)
				{
					this.OnLocalizedTitleWasChanged(_localizedText);
				}
			}
		}
		
		public virtual string VisibleText
		{
			get
			{
				return _visibleText;
			}
			protected set
			{
				var clippedText = Clip(value);
				if (_visibleText == clippedText)
				{
					return;
				}
				_visibleText = clippedText;
				label.text = _visibleText;
				if (updateTooltip)
				{
					// The tooltip gets the unclipped text, so hovering over a clipped label shows
					// the whole text.
					label.tooltip = value;
				}
			}
		}
		
		[SerializeField]
		protected bool shouldBeLocalized = true;
		
		public virtual void LocalizeVisibleText()
		{
			LocalazedText = Title;
			LocalizedTooltip = Tooltip;
		}
		
		public virtual void RefreshVisibleText()
		{
			// A non-empty text is clipped again to the current rect; when the text is empty, only
			// the tooltip is refreshed.
			if (!String.IsNullOrEmpty(LocalazedText))
			{
				VisibleText = LocalazedText;
			}
			else if (!String.IsNullOrEmpty(Tooltip))
			{
				LocalizedTooltip = Tooltip;
			}
		}
		
		public string Tooltip
		{
			get
			{
				return _tooltip;
			}
			set
			{
				if (_tooltip == value)
				{
					return;
				}
				_tooltip = value;
				LocalizedTooltip = _tooltip;
			}
		}
		
		public string LocalizedTooltip
		{
			get
			{
				return label.tooltip;
			}
			private set
			{
				var localizedTooltip = shouldBeLocalized ? Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Localize(value, FullName) : value;
				if (label.tooltip == localizedTooltip)
				{
					return;
				}
				label.tooltip = localizedTooltip;
			}
		}

		[SerializeField]
		private bool updateTooltip = true;
		
		protected override void Start()
		{
			base.Start();
			if (String.IsNullOrEmpty(TitleSilence))
			{
				TitleSilence = label.text;
			}
			if (String.IsNullOrEmpty(Tooltip))
			{
				Tooltip = label.tooltip;
			}
			RefreshVisibleText();
			if (shouldBeLocalized)
			{
				// Elements with neither text nor tooltip are not subscribed and do not respond to
				// language changes.
				if (!String.IsNullOrEmpty(label.text) || !String.IsNullOrEmpty(label.tooltip))
				{
					Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += LocalizeVisibleText;
				}
			}
		}
		
		protected override void OnDestroy()
		{
			base.OnDestroy();
			// Removing a handler that was never added does nothing, so this is unconditional.
			Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged -= LocalizeVisibleText;
		}
		
		[NonSerialized]
		private GUIContent clippedContent = new GUIContent();
		
		public Texture2D Image
		{
			get
			{
				return Style.normal.background;
			}
			set
			{
				if (Style.normal.background == value)
				{
					return;
				}
				Style.normal.background = value;
				if (this.ImageChanged != null)
				{
					this.ImageChanged(Style.normal.background);
				}
			}
		}
		
		public GUIStyle Style
		{
			get
			{
				return style;
			}
			set
			{
				style = value;
			}
		}
		
		[SerializeField]
		protected GUIStyle style;
		
		public override void onCreate()
		{
			base.onCreate();
			// New elements start with an empty copy of GUIStyle.none, not a null style.
			style = new GUIStyle(GUIStyle.none);
		}
		
		
		public virtual Color LabelColor
		{
			get
			{
				return labelColor;
			}
			set
			{
				labelColor = value;
			}
		}
		
		protected override void EventDispatcher(EventType eventTypeForControl)
		{
			base.EventDispatcher(eventTypeForControl);
			switch (eventTypeForControl)
			{
			case EventType.Repaint:
			{
				if (style != null)
				{
					style.Draw(rect, label, Id);
				}
				break;
			}
			}
		}
		
		public bool IsClipped
		{
			get
			{
				return style != null && style.clipping == TextClipping.Clip && clippedContent.text != Title;
			}
		}
		
		protected const string shortSigns = "...";
		
		private string _title;
		
		private string _localizedText;
		
		protected string _visibleText;
		
		private string _tooltip;
		
		/// <summary>
		/// Cuts one character at a time from the end and appends "..." until the measured size
		/// fits. "Settings" tries "Setting...", then "Settin...", and so on. If every character
		/// goes, the last string tried, such as "S...", is returned.
		/// </summary>
		protected string Clip(string value)
		{
			// Set first so that IsClipped reflects this call even on the early return.
			clippedContent.text = value;
			if (style == null || style.clipping != TextClipping.Clip || String.IsNullOrEmpty(value))
			{
				return value;
			}
			var elementRect = rect.size;
			var contentSize = Vector2.zero;
			CalculateMinSize(clippedContent, elementRect.x, ref contentSize);
			while (!MatchSize(contentSize, elementRect))
			{
				value = value.Substring(0, value.Length - 1);
				if (String.IsNullOrEmpty(value))
				{
					break;
				}
				clippedContent.text = value + shortSigns;
				CalculateMinSize(clippedContent, elementRect.x, ref contentSize);
			}
			return clippedContent.text;
		}
		
		protected virtual Vector2 CalculateMinSize(GUIContent content, float maxWidth, ref Vector2 size)
		{
			// With word wrap the width is fixed and only the height can overflow. Without it, the
			// single-line minimum width is measured.
			if (style.wordWrap)
			{
				size.x = maxWidth;
				size.y = style.CalcHeight(content, maxWidth);
			}
			else
			{
				style.CalcMinMaxWidth(content, out size.x, out maxWidth);
				size.y = style.CalcHeight(content, size.x);
			}
			return size;
		}
		
		protected virtual bool MatchSize(Vector2 textSize, Vector2 elementSize)
		{
			if (style.wordWrap)
			{
				// Approximately lets a size equal to the rect count as fitting despite float
				// rounding.
				return textSize.y < elementSize.y || Mathf.Approximately(textSize.y, elementSize.y);
			}
			else
			{
				return textSize.x < elementSize.x || Mathf.Approximately(textSize.x, elementSize.x);
			}
		}
		
		
		protected virtual void OnValidate()
		{
			if (TitleChanged != null)
			{
				TitleChanged(Title);
			}
		}
	}
}
