namespace ui.panel
{
    public sealed partial class ViewPointModel
    {
        /// <summary>The height of a view point's row in the list (its view's).</summary>
        public const float ElementHeight = ViewPointView.Height;
    }
}
