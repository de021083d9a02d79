/*
 * Turns either tooltip entries or a flat key/value list into spawned table rows and category
 * groups, using a private generator chosen by the constructor. Generate is a coroutine: it hands
 * the prefabs to the generator, builds rows, yields 0.5, builds groups, reads the object name,
 * then yields 1.0. GetItems, GetGroups and Name hold results only after the coroutine has run to
 * the end. The shared base class spawns instances from the prefabs and resets the state they
 * carry.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using application.logic;




public class DescriptionsWrapper
{
	private class ItemsGeneratorFromEntries: DefaultItemsGenerator
	{
		private readonly List<ToolTip.Entry> entries;
		private readonly List<DecriptionRow> items = new List<DecriptionRow>();
		private readonly List<DescriptionGroup> groups = new List<DescriptionGroup>();
		private bool isGenerated = false;
		private string name = string.Empty;
		
		/// <summary>
		/// A null entry list is treated as empty, so counting and generating still work.
		/// </summary>
		public ItemsGeneratorFromEntries(List<ToolTip.Entry> entries)
		{
			if (entries == null)
			{
				this.entries = new List<ToolTip.Entry>();
			}
			else
			{
				this.entries = entries;
			}
		}
		
		public override List<DescriptionGroup> GenerateGroups(Transform parent)
		{
            // Both Generate methods share one pass through generate, guarded by isGenerated. Rows
            // and groups therefore come from the same spawning, and the second call only returns
            // its list.
            if (groupPrefab == null)
            {
				return new List<DescriptionGroup>();
			}
			if (!isGenerated)
			{
                generate(parent);
			}
			return groups;
		}
		
		public override List<DecriptionRow> GenerateItems(Transform parent)
		{
            if (itemPrefab == null)
            {
                return new List<DecriptionRow>();
            }
			if (!isGenerated)
			{
                generate(parent);
			}
			return items;
		}


        /// <summary>
        /// Plain entries keep their input order and come first; category entries follow, sorted
        /// ordinally by CategoryName.
        /// </summary>
        void generate(Transform parent)
        {
            isGenerated = true;
            List<ToolTip.Entry> simpleEntries = new List<ToolTip.Entry>();
            List<ToolTip.Entry> categoriesEntries = new List<ToolTip.Entry>();
            foreach (ToolTip.Entry entry in entries)
            {
                if (entry.isCategory)
                {
                    categoriesEntries.Add(entry);
                }
                else
                {
                    simpleEntries.Add(entry);
                }
            }
            categoriesEntries.Sort((entry, entry1) => string.CompareOrdinal(entry.CategoryName, entry1.CategoryName));
            simpleEntries.AddRange(categoriesEntries);
            // Order numbers follow display order. Each plain row takes one number, a group shares
            // its number with its first row, and one extra number is used after each group. For
            // example, a plain entry followed by a category with two properties gives: plain row
            // 0, group and first row 1, second row 2, next entry 4.
            int order = 0;
            foreach (var entry in simpleEntries)
            {
                if (entry.isCategory)
                {
                    DescriptionGroup descriptionGroup = AddGroup(groupPrefab);
                    descriptionGroup.SetName(entry.CategoryName);
                    descriptionGroup.transform.parent = parent;
                    descriptionGroup.SetOrder(order);
                    foreach (KeyValuePair<string, string> pair in entry.props)
                    {
                        DecriptionRow description = AddRow(itemPrefab);
                        description.Set(pair.Key, pair.Value);
                        description.transform.parent = parent;
                        description.SetOrder(order);
                        // Rows inside groups are also added to items, so the search covers them.
                        items.Add(description);
                        descriptionGroup.AddDescription(description);
                        order++;
                    }
                    groups.Add(descriptionGroup);
                }
                else
                {
                    var key = entry.key;
                    // The Name entry becomes the wrapper's name and is shown under the key Object
                    // Name.
                    if (entry.key == "Name")
                    {
                        name = entry.value;
                        key = "Object Name";
                    }
                    var description = AddRow(itemPrefab);
                    description.Set(key, entry.value);
                    description.transform.parent = parent;
                    description.SetOrder(order);
                    items.Add(description);
                }
                order++;
            }
        }
		
		public override string GetName()
		{
			return name;
		}
		
		/// <summary>
		/// Counts one for every entry, plus one per property of a category. Two plain entries and a
		/// category with three properties give 6. Description uses this count to size the table
		/// before any rows exist.
		/// </summary>
		public override int EntriesCount()
		{
			int count = 0;
			foreach (ToolTip.Entry entry in entries)
			{
				count++;
				if (entry.isCategory)
				{
					count += entry.props.Count;
				}
			}
			return count;
		}
	}
	
	private class ItemsGeneratorFromList : DefaultItemsGenerator
	{
		private readonly List<KeyValuePair<string, string>> entries;
		private string name = string.Empty;
		
		public ItemsGeneratorFromList(List<KeyValuePair<string, string>> entries)
		{
			if (entries == null)
			{
				this.entries = new List<KeyValuePair<string, string>>();
			}
			else
			{
				this.entries = entries;
			}
		}
		
		/// <summary>
		/// Builds a new list on every call; groups stay the inherited empty list.
		/// </summary>
		public override List<DecriptionRow> GenerateItems(Transform parent)
		{
            if (itemPrefab == null)
            {
				return new List<DecriptionRow>();
			}
	        
			List<DecriptionRow> items = new List<DecriptionRow>();
			foreach (KeyValuePair<string, string> entry in entries)
			{
				var key = entry.Key;
				// The Name: key sets the name and is shown under the key Object Name.
				if (entry.Key == "Name:")
				{
					name = entry.Value;
					key = "Object Name";
				}
				DecriptionRow description = AddRow(itemPrefab);
				description.Set(key, entry.Value);
				description.transform.parent = parent;
				items.Add(description);
			}
			return items;
		}
		
		public override string GetName()
		{
			return name;
		}
		
		public override int EntriesCount()
		{
			return entries.Count;
		}
	}

	private interface ItemsGenerator
	{
		int EntriesCount();
		string GetName();
		void SetPrefabs(GameObject itemPrefab, GameObject groupPrefab);
		List<DecriptionRow> GenerateItems(Transform parent);
		List<DescriptionGroup> GenerateGroups(Transform parent);
	}
	
	private abstract class DefaultItemsGenerator: ItemsGenerator
	{
        protected GameObject groupPrefab;
        protected GameObject itemPrefab;
		
		public virtual string GetName()
		{
			return string.Empty;
		}


        public void SetPrefabs(GameObject itemPrefab, GameObject groupPrefab)
        {
            this.groupPrefab = groupPrefab;
            this.itemPrefab = itemPrefab;
        }


        /// <summary>
        /// Spawned rows get their visibility, highlighting and group link reset, so none of these
        /// carry over from an earlier use of the instance.
        /// </summary>
        protected DecriptionRow AddRow(GameObject rowPrefab)
        {
            if (rowPrefab == null)
            {
                return null;
            }

            GameObject rowObject = rowPrefab.Spawn();
            if (!rowObject)
            {
                return null;
            }

            var row = rowObject.GetComponent<DecriptionRow>();
            row.RestoreVisibility();
            row.RemoveHighlighting();
            row.descriptionGroupParent = null;
            return row;
        }

        /// <summary>
        /// Spawned groups are reset the same way through RestoreVisibility.
        /// </summary>
        protected DescriptionGroup AddGroup(GameObject groupPrefab)
        {
            if (groupPrefab == null)
            {
                return null;
            }

            GameObject groupObject = groupPrefab.Spawn();
            if (!groupObject)
            {
                return null;
            }
            var group = groupObject.GetComponent<DescriptionGroup>();
            group.RestoreVisibility();
            return group;
        }

		public virtual List<DecriptionRow> GenerateItems(Transform parent)
		{
			return new List<DecriptionRow>();
		}
		
		public virtual List<DescriptionGroup> GenerateGroups(Transform parent)
		{
			return new List<DescriptionGroup>();
		}
		
		public virtual int EntriesCount()
		{
			return 0;
		}
	}
	
	
	
	
	public string Name = string.Empty;
	private readonly ItemsGenerator generator;
	private List<DecriptionRow> items = new List<DecriptionRow>();
	private List<DescriptionGroup> groups = new List<DescriptionGroup>();
    
	public DescriptionsWrapper(List<ToolTip.Entry> entries)
	{
	    generator = new ItemsGeneratorFromEntries(entries);
	}
	
	public DescriptionsWrapper( List<KeyValuePair<string, string>> entries)
	{
		generator = new ItemsGeneratorFromList(entries);
	}
	
	public int EntriesCount()
	{
		return generator.EntriesCount();
	}
	
	public List<DecriptionRow> GetItems()
	{
		return items;
	}
	
	public List<DescriptionGroup> GetGroups()
	{
		return groups;
	}
	
	public IEnumerator Generate(Transform parent, GameObject itemPrefab, GameObject groupPrefab)
	{
		var progress = 0f;
	    // Prefabs must be set before either Generate call, since both return empty lists when a
	    // prefab is missing.
	    generator.SetPrefabs(itemPrefab, groupPrefab);
		items = generator.GenerateItems(parent);
	    progress += 0.5f;
	    yield return progress;
		groups = generator.GenerateGroups(parent);
		// The name is read after both Generate calls, because the entry generator sets it only
		// while spawning.
		Name = generator.GetName();
	    progress += 0.5f;
	    yield return progress;
	}
}
