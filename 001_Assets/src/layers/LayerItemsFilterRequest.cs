/*
 * Filters the layer items window. With no active search every item passes; otherwise the base
 * class's Holds is asked with the item's title and number.
 */
namespace layers
{
	/// <summary>The layer items window's search: an object passes when its title or its number holds the text typed (any case).</summary>
	internal class LayerItemsFilterRequest : SearchRequest<CategoryItemWrapper>
	{
		public LayerItemsFilterRequest(SimpleFilterViewImpl view, int orderId = 0)
			: base(view, orderId) {}

		public override bool MatchFilter(CategoryItemWrapper item)
		{
			return !IsActive || Holds(item.Title, item.Number);
		}
	}
}
