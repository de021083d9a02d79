/*
 * Matches level rows by name: an inactive request passes every item; otherwise it applies a
 * case-insensitive substring test.
 */
using System;
using aux;

internal class LevelFilterRequest : SearchRequest<LevelElement>
{
    public LevelFilterRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId) { }

    public override bool MatchFilter(LevelElement item)
    {
        if (!IsActive)
            return true;
        return item.Name.ToLower().Contains(StringRequest.ToLower());
    }
}
