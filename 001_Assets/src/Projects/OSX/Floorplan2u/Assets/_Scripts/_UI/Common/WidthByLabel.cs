/*
 * Sizes a container to fit its label text plus a border on each side. It can cap the width and
 * then truncate the text with an ellipsis when it does not fit. Refresh stores the full text and
 * maxWidth, and RefreshWidth measures and applies them.
 */
using UnityEngine;
using iGUI;

[ExecuteInEditMode]
public class WidthByLabel : MonoBehaviour
{
	[SerializeField] 
	private iGUILabel label;
	private int maxWidth;
	[SerializeField]
	private iGUIElement container;
	GUIContent content;
	GUIContent shortenedContent;
	GUIStyle currentStyle;
	private string FullLabelText { get; set; }
	
	[SerializeField]
	bool update;
	[SerializeField]
	private float border = (18f) / 2f;
	
	string shortSign = "...";
	
	void Awake()
	{
		if (label == null)
			label = GetComponentInChildren<iGUILabel>();
		if (container == null)
			container = GetComponent<iGUIElement>();
		content = new GUIContent();
		shortenedContent = new GUIContent();
		currentStyle = label.style;
	}
	
	public void Refresh(string text, int maxWidth = 0)
	{
		this.maxWidth = maxWidth;
		label.label.text = text;
		FullLabelText = text;
		RefreshWidth();
	}
	
	public void RefreshWidth()
	{
		content.text = FullLabelText;
		Vector2 size = label.style.CalcSize(content);
		// The border is added on both sides: with the default of 9, text 100 wide gives 118.
		float w = size.x + border * 2;
		
		if (maxWidth > 0) {
			container.setWidth(Mathf.Min(w, maxWidth));
			if (w > maxWidth)
				label.label.text = CalculateShortenedText();
		} else {
			container.setWidth(w);
		}
	}
	
	public string GetFullText() {
		return FullLabelText;
	}
	
	string CalculateShortenedText() {
		if (string.IsNullOrEmpty(FullLabelText))
			return string.Empty;
		
		int count = TextShortener.EstimateVisibleSignsCount(
			shortenedContent, FullLabelText, container.getAbsoluteRect().width - border * 2, shortSign, currentStyle);
		// count is how many leading characters fit before the ellipsis; if all of them fit, the
		// full text is kept.
		return count < FullLabelText.Length ? (FullLabelText.Substring(0, count) + shortSign) : FullLabelText;
	}
}
