/*
 * Filters revision models by the search text. Empty text matches everything. Otherwise a revision
 * matches when its one-based number equals the text or its author contains it, ignoring case.
 */
using System;

namespace ui.screens.revisions
{
	public sealed class RevisionModelSearchRequest : SearchRequest<RevisionModel>
	{
		public RevisionModelSearchRequest(SimpleFilterViewImpl search, int order = 0) : base(search, order)
		{
		}

		public override bool MatchFilter(RevisionModel item)
		{
			if (String.IsNullOrEmpty(StringRequest))
				return true;

			string lower = StringRequest.ToLower();

			// For example, "5" matches raw revision 4, the number shown in the list.
			if ((item.Revision + 1L).ToString() == lower)
				return true;

			if (item.Author.ToLower().Contains(lower))
				return true;

			return false;
		}
	}
}
