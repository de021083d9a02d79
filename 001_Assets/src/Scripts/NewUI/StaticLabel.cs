/*
 * Fills a label with localized text. The serialized key is looked up in UserText.dict, the raw
 * text is passed through LocalizationImpl, and the result goes to the StyleController and the iGUI
 * element when each is present. Runs on Awake, including in the editor, and from the Translate
 * context menu.
 */
using UnityEngine;
using aux;
using ui.common;
using application.logic;
using Daltalia.Localization;

[ExecuteInEditMode]
public class StaticLabel : MonoBehaviour
{
	[SerializeField]
	private iGUI.iGUIElement label;
	[SerializeField]
	private StyleController styleController;
	[SerializeField]
	private string key = string.Empty;

	private void Awake()
	{
		// Fields left empty in the inspector fall back to components on the same object.
		if (styleController == null)
		{
			styleController = GetComponent<StyleController>();
		}
		if (label == null)
		{
			label = GetComponent<iGUI.iGUIElement>();
		}
		Translate();
	}

	[ContextMenu("Translate")]
	private void Translate()
	{
		string rawText;
		// An unknown key leaves the current text as it is.
		if (UserText.dict.TryGetValue(key, out rawText))
		{
			var value = Singleton<LocalizationImpl>.Instance.Localize(rawText);
			if (styleController != null)
			{
				styleController.SetText(value);
			}
			if (label != null)
			{
				label.label.text = value;
			}
		}
	}
}
