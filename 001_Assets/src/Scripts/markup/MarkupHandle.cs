/*
 * Selection handle for markup shapes: it moves its container to a GUI position and shows the
 * fillSelected color while selected, white otherwise.
 */
using UnityEngine;
using aux;
using iGUI;

public class MarkupHandle : MonoBehaviour
{
    [SerializeField]
    iGUIElement container;

    [SerializeField]
    Color fillSelected;

    [SerializeField]
    iGUIPanel fill;

    public void ToggleSelection(bool selected)
    {
        fill.backgroundColor = selected ? fillSelected : Color.white;
    }

    public void setPosition(Vector2 pos)
    {
        container.setPosition(pos);
    }

    public Vector2 getPosition()
    {
        return container.positionAndSize.position;
    }
}
