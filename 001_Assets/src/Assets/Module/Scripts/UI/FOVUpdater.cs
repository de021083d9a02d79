/*
 * Writes the field-of-view setting into the label at start and on every FOVChanged event.
 */
using iGUI;
using UnityEngine;

using aux;

[RequireComponent(typeof(iGUILabel))]
public class FOVUpdater : MonoBehaviour
{
    private                 iGUILabel                       info;

    void Start()
    {
        info = GetComponent<iGUILabel>();
        Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged += UpdateValue;

        UpdateValue(Singleton<SettingsService>.Instance.CurrentSettings.FOV);
    }

    void UpdateValue(float value)
    {
        // The "##0" format rounds to a whole number, so 60.6 shows as "61".
        info.label.text = string.Format("{0:##0}", value);
    }
}
