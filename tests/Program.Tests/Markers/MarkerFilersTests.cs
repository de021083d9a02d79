/*
 * Wraps three issues as MarkerElement2 rows and drives one MarkerFilers component through a tag
 * step, a predefined step and a reset, checking MatchFilter after each. The component is added to
 * a GameObject that already carries an iGUIElement. The filters combine: with the roof tag on,
 * Overdue lets through only the roof issue whose deadline is already past.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Program.Tests.Markers
{
	// The issue tracker's filter panel lets through the issues that carry every chosen tag and meet the predefined filter.
	public class MarkerFilersTests
	{
		static MarkerElement2 item(string title, DateTime deadline, params string[] tags)
		{
			var m = new vim.Marker("ann@example.org", null, null, null, null, null, null, null) { Title = title, Tags = new List<string>(tags), Deadline = deadline };
			return new MarkerElement2(new MarkerComponent(null, m));
		}

		[Fact]
		public void TagsAndOverdueNarrowTheListUntilReset()
		{
			var go = new GameObject("filters");
			go.AddComponent<iGUI.iGUIElement>();
			var filters = go.AddComponent<MarkerFilers>();
			var roofLate = item("roof, late", DateTime.UtcNow.AddDays(-1), "roof");
			var roofOnTime = item("roof", DateTime.UtcNow.AddDays(3), "roof");
			var wall = item("wall", DateTime.MinValue, "wall");

			filters.ToggleTag("roof", true);
			Assert.True(filters.MatchFilter(roofOnTime));
			Assert.False(filters.MatchFilter(wall));

			filters.SelectPredefined(MarkerFilers.PredefinedFilter.Overdue);
			Assert.True(filters.MatchFilter(roofLate));
			Assert.False(filters.MatchFilter(roofOnTime));

			filters.ResetAll();
			Assert.False(filters.HasChanges());
			// After the reset, the wall issue that the tag refused earlier matches again.
			Assert.True(filters.MatchFilter(wall));
		}
	}
}
