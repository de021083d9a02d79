/*
 * Gives ResolutionListBuilder its fixed resolution choices and a small item list. Items are made
 * through the builder's CreateItem, numbered in the order they are added, and shown as chosen by
 * assigning itemSelected. ListItemModel pairs an item's text with the value behind it.
 */
using UnityEngine;
using settings;

namespace DropDownList
{
	public partial class ResolutionListBuilder
	{
		/// <summary>The video resolutions offered, smallest first.</summary>
		private static readonly Paramerters.VideoResolutionEnum[] VideoResolutions =
		{
			Paramerters.VideoResolutionEnum.P360, Paramerters.VideoResolutionEnum.P480, Paramerters.VideoResolutionEnum.P540,
			Paramerters.VideoResolutionEnum.P720, Paramerters.VideoResolutionEnum.P1080,
		};

		private ItemsList dropDownList;

		/// <summary>The list the builder fills: an item (made from the builder's item prefab) per resolution.</summary>
		private ItemsList _dropDownList
		{
			// Made on first use and kept, so item numbering carries on across fills.
			get { return dropDownList ?? (dropDownList = new ItemsList(this)); }
		}

		private sealed class ItemsList
		{
			private readonly ResolutionListBuilder builder;
			private int count;

			public ItemsList(ResolutionListBuilder builder)
			{
				this.builder = builder;
			}

			/// <summary>A new item showing the text, named by its place in the list; null if the prefab has no iGUIListItem.</summary>
			public iGUIListItem addItem(string text, ListItemModel model)
			{
				iGUIListItem item = builder.CreateItem<iGUIListItem>();
				if (item == null)
					return null;
				// count++ numbers items 0, 1, 2 as they are added; a failed creation does not use
				// up a number.
				item.Initialize(model.Id, count++);
				return item;
			}

			/// <summary>The item shown as chosen.</summary>
			public iGUIListItem itemSelected
			{
				set
				{
					// Null is ignored; nothing here unselects the previous item.
					if (value != null)
						value.Select();
				}
			}
		}
	}

	/// <summary>A drop-down item's data: the text it shows and the value it stands for.</summary>
	public class ListItemModel
	{
		public string Id { get; private set; }
		public object Value { get; private set; }

		public ListItemModel(string id, object value)
		{
			Id = id;
			Value = value;
		}
	}
}
