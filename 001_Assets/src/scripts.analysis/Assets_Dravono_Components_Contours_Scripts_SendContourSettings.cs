/*
 * Serializable settings for one contour, sent whole through SendContourSettings. The readonly and
 * readwrite marks show which values the UI may change. Width and transparency have bounds, and the
 * defaults sit on them: width 5 equals the minimum and transparency 255 the maximum.
 */
using System;
using UnityEngine;

[Serializable]
public class ContourSettings
{
    public string m_sNameContour						= string.Empty;                     // readonly
    public CONTOUR_LINE_TYPE m_eContourLineType;                                    // readonly
    public CONTOUR_TYPE m_eContourType					= CONTOUR_TYPE.CT_TOTAL;            // readonly
    public float m_fLineWidth							= 5f;                       // readwrite
    public float m_fTransparency						= 255f;                     // readwrite
    public Color m_Color								= Color.white;              // readwrite
    public Texture2D m_LineMat;                                                     // readwrite

    public float m_fMaxLineWidth						= 20f;
    public float m_fMinLineWidth						= 5f;
    public float m_fHeightOverTerrain					= 0.1f;
    /// <summary>
    /// Transparency runs from 5 to 255, not from 0 to 1.
    /// </summary>
    public float m_fMaxTransparencyValue				= 255f;
    public float m_fMinTransparencyValue				= 5f;

    // for drop-down list selector, user not change this
    [HideInInspector]
    public int m_nCurColorSeleted;
    [HideInInspector]
    public float m_fTransparencyStorage;
    [HideInInspector]
    public float m_fLineWidthStorage;
}
