// Stand-in for the Igloo (immersive dome display) toolkit's camera script, which SettingsIgloo names: the camera
// rig that sends the view to the dome through Spout. No dome is attached here; nothing renders.
using UnityEngine;

/// <summary>
/// A component with no fields or methods of its own.
/// </summary>
public class IglooSpoutCamera3D : MonoBehaviour
{
}
