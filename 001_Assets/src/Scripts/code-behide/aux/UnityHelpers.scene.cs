/*
 * Extends UnityHelpers with a default-mask raycast and a Unity-to-vim vector conversion.
 */
using UnityEngine;

namespace aux
{
    public static partial class UnityHelpers
    {
        // the layers a plain raycast skips, as SceneBuilder2.Raycast(ray, hit, distance): the player (2) and the foreground (13)
        const int NotThePlayerAndFGLayerMask = ~(1 << 2) & ~(1 << 13);

        public static bool Raycast(Ray ray, out Vector3 hitPoint, float distance)
        {
            // Delegates to the masked overload with every layer bit set except bits 2 and 13.
            return Raycast(ray, out hitPoint, distance, NotThePlayerAndFGLayerMask);
        }

        // a point or direction of the Unity scene in the model's (vim) form
        public static vim.Vector3 ToVimVector3(this Vector3 v)
        {
            // Copies x, y and z as they are, with no axis swap or scaling.
            return new vim.Vector3(v.x, v.y, v.z);
        }
    }
}
