/*
 * Keeps this scroll view in step with a reference scroll view: its enabled state, its height and
 * its vertical scroll position. The holder's height is the reference's height minus deltaHeight.
 * Whichever of the two views was scrolled drives the other.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIScrollView))]
public class ScrollSyncronization : MonoBehaviour
{
    private iGUIScrollView holder;
    public iGUIScrollView reference;

    public float deltaHeight;

    public GUIStyle scrollBackground;
    public GUIStyle scrollThumble;

    private Vector2 oldScrollPosition;

    private void Awake()
    {
        holder = GetComponent<iGUIScrollView>();
        // The component runs only when a reference is set.
        enabled = reference != null;
        oldScrollPosition = holder.scrollPosition;

        if (reference != null)
            reference.enableCallback += OnEnableCallback;
    }

    private void OnEnableCallback(iGUIElement element)
    {
        holder.setEnabled(element.enabled);
        reference.refreshRect();
    }

    private void OnDestroy()
    {
        if (reference != null)
            reference.enableCallback -= OnEnableCallback;
    }

    private void Update()
    {
        if (!reference.enabled)
            return;

        if (!Mathf.Approximately(reference.areaHeight, holder.areaHeight + deltaHeight))
        {
            // With a reference height of 500 and a deltaHeight of 20, the holder is set to 480.
            holder.setAreaHeight(reference.areaHeight - deltaHeight);
            holder.refreshRect();
        }

        // If the holder moved since the last frame, it pushes its position to the reference;
        // otherwise it follows the reference.
        if (oldScrollPosition != holder.scrollPosition)
        {
            reference.setVerticalScrollPosition(holder.scrollPosition.y);
        }
        else
        {
            holder.setVerticalScrollPosition(reference.scrollPosition.y);
        }
        oldScrollPosition = holder.scrollPosition;
    }
}
