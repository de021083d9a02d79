/*
 * Message types for the contour drawing tool. Each class derives from EventBase of itself, so
 * every type keeps its own subscriber list. A sender fills the public fields and raises the event
 * through Events.Call or Events.CallSync. Most types carry commands toward the tool, such as
 * activation, width, color, transparency and point edits, while ContourBasePointInfo and
 * SendContourSettings carry state outward. ContourCreateGameObject is a request with a reply: its
 * handler must invoke createdDelegate with the built object, and with no subscriber the delegate
 * is never called.
 */
using System;
using UnityEngine;

/// <summary>
/// Send contour options
/// </summary>
public class SendContourSettings : EventBase<SendContourSettings>
{
    /// <summary>
    /// ContourSettings is a class, so this holds a reference and not a copy; a receiver that edits
    /// it changes the sender's instance too.
    /// </summary>
    public ContourSettings m_ContourSettings;
}

public class ContourWindowState : EventBase<ContourWindowState>
{
    public bool m_bWindowShowState;
}

// Activate contour tool
public class BeginPaintContour : EventBase<BeginPaintContour>
{
    /// <summary>
    /// Starts at the world origin when the sender does not set it; Vector3 is a struct, so each
    /// event keeps its own value.
    /// </summary>
    public Vector3 m_vPos				= Vector3.zero;
    public Collider collider;
}

/// <summary>
/// Draw contour ended
/// </summary>
public class PaintContourtDone : EventBase<PaintContourtDone>
{
}

/// <summary>
/// Delete current contour
/// </summary>
public class NeedDeleteContourObject : EventBase<NeedDeleteContourObject>
{
    // Guid contour for deleting
    public Guid guid					= Guid.Empty;
}

/// <summary>
/// Set LineRender material for current contour
/// </summary>
public class SetContourLineType : EventBase<SetContourLineType>
{
    public CONTOUR_LINE_TYPE m_eCTLType;
}

/// <summary>
/// Activate current contour tool
/// </summary>
public class ContourActivate : EventBase<ContourActivate>
{
    public CONTOUR_TYPE m_eCtType;
    /// <summary>
    /// Defaults to true, so a sender that only sets m_eCtType asks for activation.
    /// </summary>
    public bool m_bActive				= true;
}

/// <summary>
/// DeActivate current contour
/// </summary>
public class ContourDeActivate : EventBase<ContourDeActivate>
{

}

/// <summary>
/// Change current contour width on width.
/// </summary>
public class ChangeContourWidth : EventBase<ChangeContourWidth>
{
    // width of contour
    public float m_fLineWidth;
}

/// <summary>
/// Change contour transparency
/// </summary>
public class ChangeContourTransparency : EventBase<ChangeContourTransparency>
{
    // transparency of contour
    public float m_fTransparency;
}

/// <summary>
/// Change contour height over terrain.
/// </summary>
public class ChangeContourHeightOverTerrain : EventBase<ChangeContourHeightOverTerrain>
{
    public float m_fHeight;
}

/// <summary>
/// Change current contour color on color
/// </summary>
public class ChangeContourColor : EventBase<ChangeContourColor>
{
    // Color of contour
    public Color m_Color				= Color.white;
}

/// <summary>
/// Change current contour material on material
/// </summary>
public class ChangeContourMaterial : EventBase<ChangeContourMaterial>
{
    // material of contour
    public Texture2D m_ContourTexture;
}

/// <summary>
/// Remove the last point of array
/// </summary>
public class RemoveLastPoint : EventBase<RemoveLastPoint>
{
}

/// <summary>
/// Add vertex base point array
/// </summary>
public class AddContourKeyPoint : EventBase<AddContourKeyPoint>
{
    public Vector3 m_vKeyPointPos		= Vector3.zero;
}

/// <summary>
/// Follow by vertex on last point
/// </summary>
public class FollowPointContour : EventBase<FollowPointContour>
{
    public Vector3 m_vPos				= Vector3.zero;	
}

/// <summary>
/// Get arrays key points from mediator
/// </summary>
public class ContourBasePointInfo : EventBase<ContourBasePointInfo>
{
    public int m_nKeyPointsLength;
    /// <summary>
    /// The origin unless the sender writes it; with m_nKeyPointsLength at 0 there is no last key
    /// point, and this value carries no real position.
    /// </summary>
    public Vector3 m_vLastKeyPos		= Vector3.zero;
}

/// <summary>
/// Sent by creation helper.
/// Creates ready to use "Contour" type GameObject.
/// </summary>
public class ContourCreateGameObject : EventBase<ContourCreateGameObject>
{
    public Vector3 position;
    public Collider collider;

    /// <summary>
    /// The handler calls this with the result. If the event was queued with Events.Call, that
    /// happens on a later Events.Update, so the requester cannot expect the object right after
    /// raising the event.
    /// </summary>
    public OnContourGameObjectCreatedDelegate createdDelegate;
    /// <summary>
    /// Declared inside the event class, so outside code refers to it as
    /// ContourCreateGameObject.OnContourGameObjectCreatedDelegate.
    /// </summary>
    public delegate void OnContourGameObjectCreatedDelegate(GameObject result);
}

/// <summary>
/// Start create method.
/// </summary>
public class ContourCreateHelper : EventBase<ContourCreateHelper>
{
    public bool createState;
}
