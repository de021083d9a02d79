/*
 * Serializable set of line textures, one for each contour line style.
 */
using System;
using UnityEngine;

[Serializable]
public class MaterialLineSettings
{
    public Texture2D m_DottedLineTex;
    public Texture2D m_DashedLineTex;
    public Texture2D m_SolidLineTex;
    public Texture2D m_StrokeLineTex;
}
