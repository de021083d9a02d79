/*
 * Overloads PassFilter for a sequence, keeping what the single-item PassFilter accepts.
 */
using System.Collections.Generic;
using System.Linq;

public partial class FilterImpl<T>
{
	/// <summary>The items that pass, in their order.</summary>
	public List<T> PassFilter(IEnumerable<T> items)
	{
		return items.Where(PassFilter).ToList();
	}
}
