/*
 * Rectangle inspector panel with PrimitiveInspector's fill and border behavior, unmodified.
 */
namespace ui.markup
{
    public class RectangleInspector : PrimitiveInspector
    {
    }
}
