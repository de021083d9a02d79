/*
 * Builds one MicrophoneItem per device under itemHolder and marks the item matching the saved
 * setting as selected. Picking a different item deselects the previous one, saves the new device
 * name and closes the list. Picking the current item just closes it. Show swaps visibility between
 * this panel and the controller, so exactly one of them is shown at a time.
 */
using System.Linq;
using aux;
using iGUI;
using UnityEngine;
using ui.common;
using ui.text;

//Script for of list of micriphones on Join Room Screen
public class MicrophoneList : MonoBehaviour
{

    public GameObject microphoneItem;
    public Element leaveDialogBtn;
    public MicrophoneController micController;
    public iGUIContainer itemHolder;

    private iGUIPanel holder;
    private MicrophoneItem selectedItem;

    void OnLeave()
    {
        Show(false);
    }

    void Awake()
    {
        holder = GetComponent<iGUIPanel>();
        if (leaveDialogBtn)
        {
            leaveDialogBtn.clickCallback += OnLeave;
        }
    }

    void Start()
    {
        AddMicrophones(Microphone.devices);
        int itemCount = Microphone.devices.Count();
        float itemHeight = 30;
        // 12 units of spacing are added to each 30 unit row. Example: 3 devices give (30 + 12) × 3
        // = 126.
        const float OFFSET = 8 + 2 + 2;
        if (itemHolder)
        {
            itemHolder.setHeight((itemHeight + OFFSET) * itemCount);
        }
    }

    private void AddMicrophones(string[] devices)
    {
        string selected = Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice;
        foreach (string micro in devices)
        {
            Debug.Log(micro);
            GameObject temp = Instantiate(microphoneItem);
            if (temp)
            {
                temp.transform.parent = itemHolder.transform;
                MicrophoneItem mic = temp.GetComponent<MicrophoneItem>();
                mic.SetName(micro);
                mic.OnSelect += OnSelectionChange;
                // Only an exact name match is preselected. If nothing matches, selectedItem stays
                // null until the first pick.
                if (micro == selected)
                {
                    mic.Select(true);
                    selectedItem = mic;
                }
            }
        }
    }

    private void OnSelectionChange(MicrophoneItem item, string selectedName)
    {
        // Clicking the already selected item only closes the list and does not rewrite the
        // setting.
        if (selectedItem == item)
        {
            Show(false);
            return;
        }
        if (selectedItem != null)
        {
            selectedItem.Select(false);
        }
        selectedItem = item;
        Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice = selectedName;
        Show(false);
    }


    public void Show(bool state)
    {
        if (holder)
        {
            holder.setEnabled(state);
        }
        if (leaveDialogBtn)
        {
            leaveDialogBtn.setEnabled(state);
        }
        // micController must already be assigned. MicrophoneController sets it in Start when it
        // links this list.
        micController.Show(!state);
    }

}
