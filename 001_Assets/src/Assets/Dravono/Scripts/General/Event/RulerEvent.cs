/*
 * Message types and settings holders for the ruler tool. RulerLineOptions is the full serializable
 * configuration, sent whole to the UI through SendRulerSettings, while each Change event carries
 * one edited value back to the tool. Point editing mirrors the contour tool: AddRulerKeyPoint
 * appends a vertex, FollowPointRuler tracks the last point, RemoveLastRulerPoint drops it, and
 * RulerBasePointInfo reports the count and last position. RULER_UNIT is an alias for
 * settings.UnitsEnum.
 */
using System;
using UnityEngine;
using RULER_UNIT = settings.UnitsEnum;

/// <summary>
/// Serializable, so Unity saves and shows these references when a component holds an instance.
/// </summary>
[Serializable]
public class MeshTextOptions
{
    public GameObject							m_goTextPrefab;
    public Font									m_Font;
    public Material								m_fontMaterial;
    public Shader								m_DefaultShader;
}
    
[Serializable]
public class RulerLineOptions
{
	/// <summary>
	/// Defaults to 255, the same top value that ContourSettings uses for its transparency range of
	/// 5 to 255.
	/// </summary>
	public float								m_fTransparency				= 255f;			// readwrite
	public RULER_UNIT							m_eRulerUnit;
    public Texture2D							m_LineTexture;
    /// <summary>
    /// HideInInspector only hides the field from view; Unity still serializes its value with the
    /// rest of the object.
    /// </summary>
    [HideInInspector]
    public float								m_fLineWidthStorage;
    [HideInInspector]
    public float								m_fHeightOnTerrainStorage;
    public float								m_fLineWidth				= 5f;			// readwrite
    public float								m_fHeightOnTerrain			= 0.5f;			// readwrite
    public Color								m_Color						= Color.white;	// readwrite
    
    //_____properties_of_string,_which_show_length_of_line___
    public string								m_sNameRuler				= "Ruler";		// readonly
    [HideInInspector]
    public bool									m_bShowLenghtAllSegment;
    /// <summary>
    /// A float font size for the length text, 20 by default.
    /// </summary>
    public float								m_fTextSize					= 20;			//readwrite
    [HideInInspector]
    public int									m_nPrecision;
    public float								textHeightOverLine			= 4;//readwrite
    [HideInInspector]
    public int									m_nCurrentColorIndex		= 0;
    public GameObject							m_goHolderPrefab;
}

/// <summary>
/// Activate ruler tool
/// </summary>
public class BeginRuler : EventBase<BeginRuler>
{
    public Vector3 m_vPos						= Vector3.zero;
}

/// <summary>
/// Need stop ruler
/// </summary>
public class RulerPaintDone : EventBase<RulerPaintDone>
{
}

/// <summary>
/// Need delete ruler tool
/// </summary>
public class NeedDeleteRulerObject : EventBase<NeedDeleteRulerObject>
{
}

/// <summary>
/// Add vertex base point array for ruler
/// </summary>
public class AddRulerKeyPoint : EventBase<AddRulerKeyPoint>
{
    /// <summary>
    /// Starts at the world origin unless the sender provides the clicked position.
    /// </summary>
    public Vector3 m_vKeyPointPos				= Vector3.zero;
}

/// <summary>
/// Follow by vertex on last point for ruler
/// </summary>
public class FollowPointRuler : EventBase<FollowPointRuler>
{
    public Vector3 m_vPos						= Vector3.zero;	
}

/// <summary>
/// Remove the last point of array for ruler
/// </summary>
public class RemoveLastRulerPoint : EventBase<RemoveLastRulerPoint>
{
}

/// <summary>
/// Change width of ruler line 
/// </summary>
public class ChangeRulerWidth : EventBase<ChangeRulerWidth>
{
    public float m_fLineWidth;	// width of ruler line
}

/// <summary>
/// Change color of ruler line 
/// </summary>
public class ChangeRulerColor : EventBase<ChangeRulerColor>
{
    /// <summary>
    /// Color.clear is (0, 0, 0, 0), so a sender that leaves this unset sends a fully transparent
    /// color. ChangeContourColor defaults to white instead.
    /// </summary>
    public Color m_Color						= Color.clear;	// color of ruler line
}

/// <summary>
/// Change material of ruler line 
/// </summary>
public class ChangeRulerMaterial : EventBase<ChangeRulerMaterial>
{
    public Texture2D m_RulerTexture;
}

public class ChangeRulerHeightOverTerrain : EventBase<ChangeRulerHeightOverTerrain>
{
    public float m_fHeightOverTerrain;
}

public class ChangeUnitMetrics : EventBase<ChangeUnitMetrics>
{
    public RULER_UNIT m_eRulerUnit;
}

public class RulerWindowState : EventBase<RulerWindowState>
{
    public bool m_bWindowShowState;
}

/// <summary>
/// Activate Ruler tool
/// </summary>
public class RulerActivate : EventBase<RulerActivate>
{
}

/// <summary>
/// Deactive Ruler tool
/// </summary>
public class RulerDeactivate : EventBase<RulerDeactivate>
{
}

/// <summary>
////Send ruler settings for UI
/// </summary>
public class SendRulerSettings : EventBase<SendRulerSettings>
{
    // class, which contain all ruler settings
    public RulerLineOptions m_RulerSettings;
}

public class ChangeRulerTextSize : EventBase<ChangeRulerTextSize>
{
    // FontSize for text, which represent ruler settings
    public float m_fTextSize;
}

public class HowShowSegmentsLength : EventBase<HowShowSegmentsLength>
{
    // Choose, where to show length of segments (above each segment or in total)
    public bool m_bShowEachSegment;
}

/// <summary>
/// Holds the number of decimals for displayed lengths as an index into a fixed list of .NET
/// fixed-point format strings.
/// </summary>
public class ChangeUnitPrecision : EventBase<ChangeUnitPrecision>
{
    /// <summary>
    /// Array of masks
    /// </summary>
    string[] m_MaskArray						= { "F0", "F1", "F2", "F3" };
    /// <summary>
    /// Precision of length of segments and total length
    /// It represent index of m_MaskArray for optimization
    /// </summary>
    public int m_nPrecision						= 3;

    /// <summary>
    /// The getter maps m_nPrecision to a format string. For example, the default 3 gives "F3", so
    /// 12.3456 prints as 12.346. Any value outside 0 to 3 throws IndexOutOfRangeException.
    /// </summary>
    public string mask	// Precision of length in text format
    {
        get { return m_MaskArray[m_nPrecision]; }
        // Assignments are discarded; the mask follows m_nPrecision.
        set { }
    }
}

/// <summary>
/// Return length of array
/// </summary>
public class RulerBasePointInfo : EventBase<RulerBasePointInfo>
{
    public int m_nKeyPointsLength;				// lenght of array
    /// <summary>
    /// Starts at the origin; with m_nKeyPointsLength at 0 it describes no real point.
    /// </summary>
    public Vector3 m_vLastKeyPos				= Vector3.zero;
}

/// <summary>
/// Show or not show ruler segment text after turn off window
/// </summary>
public class ShowRulerAfterExit : EventBase<ShowRulerAfterExit>
{
    /// <summary>
    /// show ruler segment text after turn off window
    /// </summary>
    public bool m_bShowAfterExit				= true;
}

/// <summary>
/// edit one multilinear or multiple multilinear ruler that formed some point
/// </summary>
public class EditMultipleRulers : EventBase<EditMultipleRulers>
{
    /// <summary>
    //  Edit one multilinear or multiple multilinear ruler that formed some point
    /// </summary>
    public bool m_bEditOnlyOneRuler				= true;
}
