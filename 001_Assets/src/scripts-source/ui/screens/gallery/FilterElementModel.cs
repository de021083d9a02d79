// using ui.screens.common; (no such namespace; nothing here uses it)

namespace ui.screens.gallery
{
    /// <summary>
    /// A filter entry with a display name and a sort order, which can be repainted at a vertical
    /// position and released.
    /// </summary>
    public interface FilterElementModel
    {
        string Name { get; }
        int Order { get; }
        void Repaint(float y);
        void Release();
    }
}
