/*
 * Types into the objects window's filter field and runs five frames, so the filtered rows are
 * rebuilt before LayersTests.Rows reads them. Search looks the field up on the layers window on
 * each call, so the test opens the objects menu first.
 */
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Tools
{
	// The objects' search through the start with the demo project open in 3D: the objects window's search field
	// (LayerObjectsFilterRequest, a SearchRequest) finds objects by name under their layer; a search with no match
	// lists nothing and says so.
	[Collection("PlayerLoop")]
	public class SearchTests
	{
		static void Search(string text)
		{
			var field = (SimpleFilterViewImpl)CloudStart.Get(CloudStart.Instance("layers.LayersWindow"), "objectsFilterView");
			CloudStart.Type(field.TextField, text);
			PlayerLoopHost.Run(5);
		}

		[Fact]
		public void TheObjectsSearchFindsObjectsByName()
		{
			using (DemoStart.Open())
			{
				LayersTests.Menu("objects");

				Search("north");
				// A matching object keeps its layer's row above it, and the order is part of the
				// check.
				Assert.Equal(new[] { "layer_Walls", "item_Wall North L1", "item_Wall North L2" }, LayersTests.Rows("layers.LayersWindow"));

				Search("lobby");
				Assert.Empty(LayersTests.Rows("layers.LayersWindow"));
				var scrollView = (ui.iGUIScrollViewExtented)CloudStart.Get(CloudStart.Instance("layers.LayersWindow"), "scrollView");
				Assert.Equal(aux.UserText.NoMatchesFound, scrollView.NoElementsMessage);
			}
		}
	}
}
