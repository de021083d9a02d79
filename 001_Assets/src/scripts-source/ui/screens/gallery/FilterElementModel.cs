using ui.screens.common;

namespace ui.screens.gallery
{
    public interface FilterElementModel
    {
        string Name { get; }
        int Order { get; }
        void Repaint(float y);
        void Release();
    }
}
