/*
 * Exposes VRManager.OculusVRActive as an instance property for scene objects.
 */
using aux;
using UnityEngine;

public class OVRWrapper : MonoBehaviour
{
    public bool OVRActive
    {
        get { return VRManager.OculusVRActive; }
    }
}
