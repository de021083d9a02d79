/*
 * Builds a 300x200 ScrollRect with a content child and a row prefab, and puts them into the
 * controller's private fields by reflection. It then links twenty row models, one of them
 * filtered, and pumps the player loop so the controller lays the rows out and binds pooled views.
 * After that, a second row is filtered and SetDirty is called; the views left move up one row and
 * keep their models.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Program.Tests.Lists
{
	public class ListRowView : MonoBehaviour, IView5
	{
		/// <summary>
		/// -1 means Repaint has not reached this view yet; after layout it holds the row's offset
		/// from the top of the content.
		/// </summary>
		public float y = -1;
		public void Repaint(float y) { this.y = y; }
	}

	public class ListRowModel : ViewModelBase<ListRowView>
	{
		public int filled;
		/// <summary>
		/// Counts refreshes only while a view is bound, so a model that never gets a view keeps 0.
		/// </summary>
		protected override void RefreshView() { if (View != null) filled++; }
	}

	public class ListRowController : ReusableItemController5<ListRowModel, ListRowView> { }

	// ReusableItemController5 (001) with ViewModelBase: only the rows in sight (plus extra rows) hold a pooled view,
	// filtered rows take no place, and the content is as high as the rows that are shown.
	[Collection("PlayerLoop")]
	public class ReusableItemController5Tests
	{
		[Fact]
		public void OnlyRowsInSightGetViewsAndFilteredRowsTakeNoPlace()
		{
			PlayerLoopHost.Reset();
			var scrollGo = new GameObject("scroll", typeof(RectTransform));
			var scroll = scrollGo.AddComponent<ScrollRect>();
			((RectTransform)scrollGo.transform).sizeDelta = new Vector2(300, 200);
			scroll.content = (RectTransform)new GameObject("content", typeof(RectTransform)).transform;
			scroll.content.SetParent(scrollGo.transform, false);
			var prefab = new GameObject("row", typeof(RectTransform)).AddComponent<ListRowView>();
			var list = scrollGo.AddComponent<ListRowController>();
			var flags = BindingFlags.Instance | BindingFlags.NonPublic;
			// The fields are private on the generic base, so they are looked up on the closed base
			// type rather than on ListRowController.
			var type = typeof(ReusableItemController5<ListRowModel, ListRowView>);
			type.GetField("scrollView", flags).SetValue(list, scroll);
			type.GetField("itemPrefab", flags).SetValue(list, prefab);
			var rows = Enumerable.Range(0, 20).Select(i => new ListRowModel()).ToList();
			rows[1].isFiltered = true;
			list.LinkList(rows);
			list.IsActive = true;

			PlayerLoopHost.Run(2);

			// view 200 high, rows 48 high, 2 extra rows (96) below: rows starting at or before 296 are shown
			var shown = rows.Where(r => r.View != null).ToList();
			Assert.Equal(new[] { 0, 2, 3, 4, 5, 6, 7 }, shown.Select(r => rows.IndexOf(r)).ToArray());
			Assert.Equal(new[] { 0f, 48f, 96f, 144f, 192f, 240f, 288f }, shown.Select(r => r.View.y).ToArray());
			Assert.All(shown, r => Assert.Equal(1, r.filled));
			// Twenty rows less the filtered one: 19 rows of 48 each.
			Assert.Equal(19 * 48f, list.GetContentHeight());

			var view = rows[7].View;
			rows[0].isFiltered = true;
			list.SetDirty();
			PlayerLoopHost.Run(1);
			Assert.Null(rows[0].View);
			// Row 7 keeps the very view it had, repainted one row higher at 240; row 8 now starts
			// at 288, inside the 296 limit, so it gets a view.
			Assert.Same(view, rows[7].View);
			Assert.Equal(240f, rows[7].View.y);
			Assert.Equal(288f, rows[8].View.y);
			Assert.Equal(18 * 48f, list.GetContentHeight());
		}
	}
}
