/*
 * Search filter for view point rows. An item matches when its lowercased name contains the
 * lowercased query text.
 */
using System;
using system;

namespace ui.panel
{
    public sealed class ViewPointModelSearchRequest: SearchRequest<ViewPointModel>
    {
        public ViewPointModelSearchRequest (SimpleFilterViewImpl search, int order = 0): base(search, order)
        {}

        public override bool MatchFilter (ViewPointModel item)
        {
            return item.Name.ToLower().Contains(StringRequest.ToLower());
        }
    }
}
