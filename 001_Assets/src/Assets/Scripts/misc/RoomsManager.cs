/*
 * Chooses in Awake which room label display to drive, the uGUI one when VR is active and the iGUI
 * one otherwise, and forwards Show and Hide to it.
 */
using System;
using aux;
using UnityEngine;

public partial class RoomsManager : MonoBehaviour {
    [NonSerialized] private SceneRoomsBase current;

    private void Awake() {
        if (VRManager.VRActive) {
            current = Singleton<RoomsInScene5>.Instance;
        }
        else {
            current = Singleton<RoomsInScene>.Instance;
        }
    }
    
    public void Hide() {
        if (current != null) {
            current.Hide();
        }
    }
    
    public void Show() {
        if (current != null) {
            current.Show();
        }
    }
}
