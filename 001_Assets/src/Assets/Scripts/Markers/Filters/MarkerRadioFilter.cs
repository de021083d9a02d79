/*
 * Wraps a toggle button, a label and the pipka element as one radio-style filter entry. Clicks on
 * the toggle are passed on to onClick subscribers. The caption is kept as a localization key and
 * translated again whenever the language changes. Toggle sets the pipka element and the button
 * state together.
 */
using UnityEngine;

using iGUI;
using aux;

[RequireComponent(typeof(iGUIElement))]
public class MarkerRadioFilter : MonoBehaviour {
  [System.NonSerialized]
  public iGUIElement container;
  [SerializeField]
  iGUIToggleButtonController toggle;
  [SerializeField]
  iGUIElement pipka;
  [SerializeField]
  iGUILabel label;
  /// <summary>
  /// Kept so the caption can be translated again on a language change; it is null until
  /// SetCaptionKey is first called.
  /// </summary>
  string localizationKey;
  void Awake() {
    container = GetComponent<iGUIElement>();
    toggle.clickCallback2+= OnClick;
    Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
  }
  void HandleOnLanguageWasChanged () {
    SetCaptionKey(localizationKey);
  }
	
  void OnClick(iGUIToggleButtonController btn) {
    if (onClick != null) {
      onClick();
    }
  }

  public bool IsOn() {
    return toggle.On;
  }

  public void SetCaptionKey(string key) {
    localizationKey = key;
    string loc = Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Localize(localizationKey);
    this.label.label.text = loc;
  }

  public event System.Action onClick;
	
  public void Toggle(bool selected) {
    pipka.setEnabled(selected);
    toggle.SetState(selected);
  }

}
