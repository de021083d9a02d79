/*
 * Shows a marker status as a colored label with a stroke in the same color. The status is stored
 * so its text can be translated again when the language changes, and the component also runs in
 * edit mode. The container width follows the text: SetText measures the label with its style and
 * adds a 9-unit border on each side.
 */
using UnityEngine;
using iGUI;

using aux;

using Daltalia.Localization ;

[ExecuteInEditMode]
public class MarkerStatus : MonoBehaviour {
  [SerializeField]
  public iGUILabel label;
  [SerializeField]
  public iGUIPanel stroke;
  [SerializeField]
  public iGUIElement container ;

	private GUIContent content;
  [SerializeField]
  bool update;
  float border = 9;

  public MarkerElement2.Status statusData { get; private set; }

  void Awake() {
    Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
    content = new GUIContent();
  }

  void HandleOnLanguageWasChanged () {
    if (statusData != null) {
      Refresh(statusData);
    }
  }

  public void Refresh(MarkerElement2.Status data) {
    statusData = data;
    SetColor(statusData.color);
    SetText(Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Localize(data.text));
  }

  public void SetText(string str) {
    label.label.text = str;
    RefreshWidth();
  }

  public void SetColor(Color color) {
    label.labelColor = color;
    stroke.backgroundColor = color;
  }

	/// <summary>
	/// E.g. text measuring 60 units wide gives a container 78 units wide.
	/// </summary>
	void RefreshWidth() {
		content.text = label.label.text;
		Vector2 size = label.style.CalcSize(content);
		container.setWidth(size.x + border * 2);
	}
}
