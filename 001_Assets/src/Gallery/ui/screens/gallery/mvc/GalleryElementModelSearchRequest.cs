/*
 * Search filter that passes items whose title contains the request text, ignoring case; while
 * inactive everything passes, and once active untitled items never pass.
 */
namespace ui.screens.gallery.mvc
{
	public class GalleryElementModelSearchRequest : SearchRequest<GalleryElementModel>
	{
		public GalleryElementModelSearchRequest (SimpleFilterViewImpl view, int orderId = 0 ) : base (view, orderId) {}
		
		public override bool MatchFilter (GalleryElementModel item)
		{
			if(!IsActive) {return true;}
			if(string.IsNullOrEmpty(item.Title)) {return false;}
			return item.Title.ToLower().Contains (StringRequest.ToLower());
		}
	}
}
