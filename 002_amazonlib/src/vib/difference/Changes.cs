/*
 * Get turns two lists into sets and records which items are new, gone or kept. GetLists then works
 * on those three lists: it pairs each inserted item with a deleted item the comparer calls equal,
 * which yields the changed items. Get must run first, because GetLists only reads its results.
 * Both methods treat null lists as empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace vib.difference
{
	// The difference of two lists of items (item strings: scene chunk hashes, misc files as JSON, "name|revision"
	// of scenes): the items only the new list has (inserted), only the old list has (deleted), both have (unchanged).
	public class Changes
	{
		public List<string> inserted;
		public List<string> deleted;
		public List<string> unchanged;

		public static Changes Get(IEnumerable<string> oldItems, IEnumerable<string> newItems)
		{
			// Sets drop duplicate items, so an item listed twice counts once; the result lists
			// follow the sets' order, not the input order.
			var oldSet = new HashSet<string>(oldItems ?? Enumerable.Empty<string>());
			var newSet = new HashSet<string>(newItems ?? Enumerable.Empty<string>());
			return new Changes
			{
				inserted = newSet.Where(i => !oldSet.Contains(i)).ToList(),
				deleted = oldSet.Where(i => !newSet.Contains(i)).ToList(),
				unchanged = oldSet.Where(newSet.Contains).ToList(),
			};
		}

		// Splits the difference by item: an inserted and a deleted item that comparer finds the same item (equal
		// under eqComparer too, when given) are that item changed (its new form is listed); the rest stay inserted
		// or deleted. False when nothing differs.
		public bool GetLists(out List<string> unchangedItems, out List<string> changedItems, out List<string> deletedItems, out List<string> insertedItems,
			IComparer<string> comparer, EqualityComparer<string> eqComparer = null)
		{
			unchangedItems = unchanged == null ? new List<string>() : new List<string>(unchanged);
			changedItems = new List<string>();
			deletedItems = deleted == null ? new List<string>() : new List<string>(deleted);
			insertedItems = new List<string>();
			foreach (var item in inserted ?? new List<string>())
			{
				// Example: old {"a|1"} and new {"a|2"}, with a comparer on the text before "|",
				// give changed ["a|2"] and no deletion. The matched deleted item is then removed,
				// so it pairs with only one inserted item.
				int i = deletedItems.FindIndex(d => comparer.Compare(d, item) == 0);
				if (i < 0)
					insertedItems.Add(item);
				else
				{
					// When the eqComparer finds the pair equal, the item counts as unchanged
					// instead of changed.
					if (eqComparer != null && eqComparer.Equals(deletedItems[i], item))
						unchangedItems.Add(item);
					else
						changedItems.Add(item);
					deletedItems.RemoveAt(i);
				}
			}
			// Unchanged items do not count, so only changed, deleted or inserted items make this
			// true.
			return changedItems.Count + deletedItems.Count + insertedItems.Count > 0;
		}
	}
}
