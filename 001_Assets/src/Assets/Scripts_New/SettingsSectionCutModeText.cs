/*
 * Shows its label only while SSAO is unavailable, and asks SettingsLayout to refresh only when
 * that visibility actually flips.
 */
using UnityEngine;
using iGUI;
using settings;

public class SettingsSectionCutModeText : MonoBehaviour
{
    [SerializeField]
    private iGUILabel text = null;

    void Awake()
    {
        SettingsService.Instance.CurrentSettings.SSAOAvailabilityChanged += (enabled) => 
        { 
            bool wasEnabled = text.enabled;
            text.enabled = !enabled; // show this if SSAO is not available

            if (text.enabled != wasEnabled)
                if (SettingsLayout.Instance != null)
                    SettingsLayout.Instance.Refresh();
        };
    }
}
