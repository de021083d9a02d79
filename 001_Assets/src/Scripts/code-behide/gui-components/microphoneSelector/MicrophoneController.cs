/*
 * Shows the current sound device on the main screen and opens the microphone list when expanded.
 * In Start it links the label to the settings change event and links the list back to this
 * controller. It also picks the first device when none is set. The container stays enabled only
 * with two or more devices, since one leaves nothing to choose. MicrophoneList hides this control
 * through Show while the list is open.
 */
using System.Linq;
using aux;
using iGUI;
using UnityEngine;
using ui.common;
using ui.text;

// Controller for sound button on main screen
public class MicrophoneController : MonoBehaviour
{

    public TextControl soundDeviceLabel;
    public Element expandButton;

    public MicrophoneList MicrophoneList;

    private iGUIContainer holder;

    private void Start()
    {
        holder = GetComponent<iGUIContainer>();
        if (soundDeviceLabel)
        {
            soundDeviceLabel.Value = Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice;
        }
        Singleton<SettingsService>.Instance.CurrentSettings.SoundDeviceChanged += OnMicrophoneChanged;
        if (expandButton)
        {
            expandButton.clickCallback += OnExpand;
        }
        if (MicrophoneList)
        {
            MicrophoneList.micController = this;
        }
        Activate();
        // This runs after Activate. An empty setting with at least one device present defaults to
        // the first device.
        if (string.IsNullOrEmpty(Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice) && Microphone.devices.Count() > 0)
        {
            Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice = Microphone.devices[0];
        }
    }

    public void Show(bool state)
    {
        holder.setEnabled(state);
    }

    public void Activate()
    {
        if (holder)
        {
            holder.setEnabled(Microphone.devices.Count() > 1);
        }
    }

    public void SetPassive(bool state)
    {
        // The passive state changes only while the container is enabled.
        if (holder.enabled)
        {
            holder.passive = state;
        }
    }

    private void OnExpand()
    {
        if (MicrophoneList)
        {
            MicrophoneList.Show(true);
        }
    }

    private void OnMicrophoneChanged(string newSoundDevice)
    {
        if (soundDeviceLabel)
        {
            soundDeviceLabel.Value = newSoundDevice;
        }
    }
}
