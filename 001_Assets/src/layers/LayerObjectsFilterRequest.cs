/*
 * Filters rows of the layers windows. Everything passes while the search is inactive; otherwise
 * only the row's title goes to the base class's Holds.
 */
namespace layers
{
	/// <summary>The layers windows' search: a row passes when its title holds the text typed (any case).</summary>
	internal class LayerObjectsFilterRequest : SearchRequest<CategoryItem>
	{
		public LayerObjectsFilterRequest(SimpleFilterViewImpl view, int orderId = 0)
			: base(view, orderId) {}

		public override bool MatchFilter(CategoryItem item)
		{
			return !IsActive || Holds(item.Title);
		}
	}
}
