/*
 * Polyline inspector panel using PrimitiveInspector's fill and border controls unchanged.
 */
namespace ui.markup
{
    public class PolylineInspector : PrimitiveInspector
    {
    }
}
