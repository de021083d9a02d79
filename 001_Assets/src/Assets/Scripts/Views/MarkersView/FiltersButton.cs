/*
 * Swaps the background texture of every listed panel between a full and an empty image in one
 * call.
 */
using UnityEngine;
using iGUI;
using Daltalia;
using System.Collections.Generic;

public class FiltersButton : MonoBehaviour
{
    [SerializeField] Texture2D textureFull;
    [SerializeField] Texture2D textureEmpty;
    [SerializeField] List<iGUIPanel> backgrounds;

    public void ShowFullBackground(bool full)
    {
        var tex = full ? textureFull : textureEmpty;
        backgrounds.ForEach(bg=>bg.style.normal.background = tex);
    }
}
