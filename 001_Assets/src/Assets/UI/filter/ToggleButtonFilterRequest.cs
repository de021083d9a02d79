/*
 * Search request that keeps a toggle button when the typed text is empty or occurs anywhere in the
 * button's full label text, ignoring case.
 */
using UnityEngine;

internal class ToggleButtonFilterRequest : SearchRequest<ToggleStrokeButton>
{
    public ToggleButtonFilterRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId) { }
    public override bool MatchFilter(ToggleStrokeButton item)
    {
        if (StringRequest == string.Empty)
        {
            return true;
        }
        else
        {
            var controllerText = item.Text();
            var filter = StringRequest.ToLower();
            return controllerText.ToLower().Contains(filter);
        }
    }
}
