/*
 * Base for the ruler's input modes. Init must be called with the RulerSharedData owned by Ruler
 * before any property is read, since every property forwards to it. Subclasses implement Tick,
 * called each frame while active, and OnDisabled. OnEnabled resets sendStatisticsOnMove, and the
 * helpers find a placement point in front of the camera and detect which endpoint is under the
 * pointer.
 */
using UnityEngine;
using aux;

public abstract class RulerModeBase : MonoBehaviour, IRulerMode
{
    protected RulerSharedData data;
    public void Init(RulerSharedData data)
    {
        this.data = data;
    }

    public bool sendStatisticsOnMove { get; set; }

    #region references
    protected RulerEndpoint point1
    {
        get { return data.point1; }
        set { data.point1 = value; }
    }
    protected RulerEndpoint point2
    {
        get { return data.point2; }
        set { data.point2 = value; }
    }
    protected RulerEndpoint selectedForDrag
    {
        get { return data.selectedForDrag; }
        set { data.selectedForDrag = value; }
    }
    protected RulerEndpoint lastSelectedForDrag
    {
        get { return data.lastSelectedForDrag; }
        set { data.lastSelectedForDrag = value; }
    }
    protected Transform mainCameraTransform
    {
        get { return data.mainCameraTransform; }
        set { data.mainCameraTransform = value; }
    }
    protected bool infinityDistance
    {
        get { return data.infinityDistance; }
        set { data.infinityDistance = value; }
    }

    protected int layerRuler
    {
        get { return data.layerRuler; }
        set { data.layerRuler = value; }
    }
    protected int layerOther
    {
        get { return data.layerOther; }
        set { data.layerOther = value; }
    }
    #endregion references

    protected Vector3 fingerDragOffset = new Vector3(0, 45, 0);

    #region state changes
    public virtual void OnEnabled()
    {
        // Each activation starts with the flag on; Ruler.Reset saves and restores it around its
        // restart.
        sendStatisticsOnMove = true;
    }
    public abstract void OnDisabled();
    #endregion state changes

    #region helper methods
    /// <summary>
    /// Aims through the screen center at geometry on layerOther. On a hit the point lies two-thirds
    /// of the way from the camera, so a surface 30 units away gives 20; with no hit it falls back
    /// to 14 units straight ahead.
    /// </summary>
    protected Vector3 CalculateNewGizmosPosition()
    {
        Vector3 pos;
        Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(new Vector3(Screen.width / 2.0f, Screen.height / 2.0f, 0));
        if (UnityHelpers.Raycast(ray, out pos, UnityHelpers.Camera3d.farClipPlane, data.layerOther))
        {
            Vector3 tempDists = (pos - data.mainCameraTransform.position) * (2.0f / 3.0f);
            return data.mainCameraTransform.position + tempDists;
        }
        else
        {
            float dist = 14;
            return data.mainCameraTransform.position + dist * data.mainCameraTransform.forward;
        }
    }

    /// <summary>
    /// Returns null when there is no 3D camera or the pointer ray hits no ruler-layer collider. A
    /// hit counts only if the collider's own GameObject is an endpoint's active obj, checking
    /// point1 before point2.
    /// </summary>
    protected RulerEndpoint RaycastOnRulerEndpoint()
    {
        if (UnityHelpers.Camera3d == null)
        {
            return null;
        }
        Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.Camera3dMousePosition);
        RaycastHit hit;
        if (Physics.Raycast(ray, out hit, UnityHelpers.Camera3d.farClipPlane, (1 << data.layerRuler)))
        {
            if (data.point1 != null && hit.collider.gameObject == data.point1.obj)
            {
                return data.point1;
            }
            if (data.point2 != null && hit.collider.gameObject == data.point2.obj)
            {
                return data.point2;
            }
        }
        return null;
    }
    #endregion helper methods

    #region required mode implementation
    public abstract void Tick();
    #endregion required mode implementation
}
