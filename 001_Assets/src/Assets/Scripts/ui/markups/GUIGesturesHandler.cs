/*
 * Acts as a gesture handler that reports true for any gesture whose point lies inside a visible
 * GUI container in its list. Every check goes through IsMouseOver, which flips the screen y axis
 * into GUI coordinates and tests each visible container's absolute rect. Drag and FinishDrag do
 * nothing, and IsEnabled set to false makes every check fail.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
 
/// <summary>
/// Gui Gestures handler. GUI containers don't handle gestures. (May to do it incorrectly.)
/// GUIGesturesHandler handle containers and activate one of them from handler system.
/// </summary>
[ExecuteInEditMode]
public class GUIGesturesHandler : MonoBehaviour, IGestureHandler
{
    /// <summary>
    /// The block containers.
    /// </summary>
    [SerializeField]
    protected List<iGUI.iGUIElement> blockContainers;
    /// <summary>
    /// Awake seeds this from blockContainers, and public code may add more containers at run time.
    /// </summary>
    [NonSerialized]
    public List<iGUI.iGUIElement> runtimeblockContainers = new List<iGUI.iGUIElement>();

    [SerializeField]
    private List<string> savedNames;

    /// <summary>
    /// Setting this to false makes every gesture check return false.
    /// </summary>
    [NonSerialized]
    public bool IsEnabled = true;
    /// <summary>
    /// Serialized lists may arrive null, so they are created before being copied into the runtime
    /// list.
    /// </summary>
    protected virtual void Awake()
    {
        if (blockContainers == null)
        {
            blockContainers = new List<iGUI.iGUIElement>();
        }

        if (savedNames == null)
        {
            savedNames = new List<string>();
        }
        runtimeblockContainers.AddRange(blockContainers);
    }

    void Update()
    {

    }
    #region IGesturesHandler
    /// <summary>
    /// Zoom Gesture. Do nothing. Only mouse hover container.
    /// </summary>
    /// <param name="center">Center.</param>
    /// <param name="value">Value.</param>
    public bool ZoomGesture(Vector2 center, float value)
    {
        return ZoomWheel(center, value);
    }
    /// <summary>
    /// Mouse Wheel. Only mouse hover container.
    /// </summary>
    /// <param name="center">Center.</param>
    /// <param name="value">Value.</param>
    public bool ZoomWheel(Vector2 center, float value)
    {
    
        return IsMouseOver(center);
    }
    /// <summary>
    /// Mouse Down. Only mouse hover container.
    /// </summary>
    /// <param name="mouse">Mouse.</param>
    public bool BlockMouseDown(Vector2 mouse)
    {
        return IsMouseOver(mouse);
        
    }
    /// <summary>
    /// Mouse Click. Only mouse hover container.
    /// </summary>
    /// <param name="mouse">Mouse.</param>
    public bool Click(Vector2 mouse)
    {
        return IsMouseOver(mouse);
    }
    /// <summary>
    /// Double mouse click. Only mouse hover container.
    /// Block mouse process at all if mouse hover container.
    /// </summary>
    /// <param name="mouse">Mouse.</param>
    public bool DoubleClick(Vector2 mouse)
    {
        return IsMouseOver(mouse);
    }
    /// <summary>
    /// Mouse Press. Only mouse hover container.
    /// </summary>
    /// <param name="mouse">Mouse.</param>
    public bool Press(Vector2 mouse)
    {
        return IsMouseOver(mouse);
    }

    /// <summary>
    /// Mouse hover. Only mouse hover container.
    /// </summary>
    /// <param name="mouse">Mouse.</param>
    public bool Hover(Vector2 mouse)
    {
        // A hover over a container also resets the cursor to eNONE, clearing any markup cursor.
        if (IsMouseOver(mouse))
        {
            CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
            return true;
        }
        return false;
    }
    /// <summary>
    /// A drag starting over a container is claimed, and the following Drag and FinishDrag calls do
    /// nothing.
    /// </summary>
    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        return IsMouseOver(mouseFrom);
    }
    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
    }

    public void FinishDrag()
    {
    }
    #endregion

    /// <summary>
    /// Only visible containers count, and the first one containing the point returns true.
    /// </summary>
    private bool IsMouseOver(Vector2 mouse)
    {
        if (!IsEnabled)
            return false;
        mouse = Screen2Gui(mouse);
        foreach (var container in runtimeblockContainers)
        {
            if (iGUIHelper.IsVisible(container)) {
                if (container.getAbsoluteRect().Contains(mouse))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Screen positions count y from the bottom and GUI rects count from the top. With
    /// Screen.height at 1080, a y of 100 becomes 980.
    /// </summary>
    private Vector2 Screen2Gui(Vector3 mousePos)
    {
        Vector2 mouse = (Vector2)mousePos;
        mouse.y = Screen.height - mouse.y;
        return mouse;
    }
}
