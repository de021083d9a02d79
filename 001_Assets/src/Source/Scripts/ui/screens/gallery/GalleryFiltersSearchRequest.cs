/*
 * Decides which filter rows pass. With an active search, any category or value passes if its name
 * contains the request text, ignoring case. Without one, every category passes, and values pass
 * only under categories the user opened.
 */
using System;


namespace ui.screens.gallery{
	public sealed class GalleryFiltersSearchRequest : SearchRequest<FilterElementModel>{
		public GalleryFiltersSearchRequest(SimpleFilterViewImpl search, int order = 0) : base(search, order)
		{
		}

		public override bool MatchFilter (FilterElementModel item)
		{
			var itemAsValue = item as ValueOfFilterModel;

			var match = true;
			
			if (!this.IsActive) {				
				match = itemAsValue != null ? itemAsValue.Category.ExpandedByUser : true;
			} else {
				match = item.Name.ToLower().Contains(this.StringRequest.ToLower());
			}
			
			return match;
		}
	}
}
