namespace layers
{
	/// <summary>The layer items window's search: an object passes when its title or its number holds the text typed (any case).</summary>
	internal class LayerItemsFilterRequest : SearchRequest<CategoryItemWrapper>
	{
		public LayerItemsFilterRequest(SimpleFilterViewImpl view, int orderId = 0)
			: base(view, orderId) {}

		public override bool MatchFilter(CategoryItemWrapper item)
		{
			if (!IsActive)
				return true;
			string request = StringRequest.ToLower();
			return (item.Title != null && item.Title.ToLower().Contains(request))
				|| (item.Number != null && item.Number.ToLower().Contains(request));
		}
	}
}
