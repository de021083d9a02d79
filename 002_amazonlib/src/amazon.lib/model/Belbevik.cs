/*
 * Serializes a scene's chunk lists into a JSON table keyed by category, and compares tables, lists
 * or texts to find what was gained and lost. Serialize writes each chunk as its hash or as its
 * data, depending on a per-thread switch set by SetWriteChunksAsId. The same call therefore yields
 * either a stored revision table or a content form for comparison. GetChangedChunks parses two
 * tables into per-category lists and diffs each with Changes.Get. GetInsertedChunks then turns one
 * category's inserted entries back into numeric ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LitJson;
using vib.difference;
using vib.scene;

namespace amazon.lib
{
	/// <summary>
	/// The scene's table (the "vimTable" of a revision): by category, the list of its chunks, written as their
	/// ids (hashes) or as their data. Tables of two revisions give the chunks each category gained and lost.
	/// </summary>
	public static class Belbevik
	{
		public const int TableVersion = 1;

		/// <summary>
		/// This is ThreadStatic: each thread keeps its own setting, starting false. It must be set
		/// on the same thread that then calls Serialize.
		/// </summary>
		[ThreadStatic] static bool writeChunksAsId;

		/// <summary>Chunks are written as their ids (the table a revision keeps) or as their data (to compare contents).</summary>
		public static void SetWriteChunksAsId(bool asId)
		{
			writeChunksAsId = asId;
		}

		static string chunkString(Chunk chunk)
		{
			// A chunk without data always falls back to its hash, even when data was asked for.
			if (writeChunksAsId || chunk.Data == null)
				return chunk.Hash.ToString(CultureInfo.InvariantCulture);
			var bytes = chunk.Data as byte[];
			// Byte arrays are written as Base64 text, and any other data as its ToString.
			return bytes != null ? Convert.ToBase64String(bytes) : chunk.Data.ToString();
		}

		static JsonData list<T>(IEnumerable<T> chunks) where T : Chunk
		{
			var arr = new JsonData();
			// The type is set up front, so a category with no chunks is still written as an array.
			arr.SetJsonType(JsonType.Array);
			foreach (var c in chunks)
				arr.Add(chunkString(c));
			return arr;
		}

		/// <summary>The table of a scene as JSON: { Version, Objects, Meshes, Materials, Textures, Lights, LightMaps, Environment }.</summary>
		public static string Serialize(Scene scene)
		{
			var t = new JsonData();
			t["Version"] = TableVersion;
			t["Objects"] = list(scene.Objects);
			t["Meshes"] = list(scene.Meshes);
			t["Materials"] = list(scene.Materials);
			t["Textures"] = list(scene.Textures);
			t["Lights"] = list(scene.Lights);
			t["LightMaps"] = list(scene.LightMaps);
			if (scene.Environment != null)
				t["Environment"] = JsonMapper.ToObject(JsonMapper.ToJson(scene.Environment));
			return t.ToJson();
		}

		public static T Deserialize<T>(string json)
		{
			return JsonMapper.ToObject<T>(json);
		}

		/// <summary>The items of two lists that the second gained and lost (by their text).</summary>
		public static Changes GetChanges(IEnumerable<string> oldItems, IEnumerable<string> newItems)
		{
			return Changes.Get(oldItems, newItems);
		}

		/// <summary>The same for lists of items compared as their text (e.g. ProjectFile: "name|date").</summary>
		public static Changes GetChanges<T>(IEnumerable<T> oldItems, IEnumerable<T> newItems)
		{
			// A null side stays null rather than becoming an empty list, and is passed to
			// Changes.Get as such.
			return Changes.Get(oldItems == null ? null : oldItems.Select(i => i.ToString()),
				newItems == null ? null : newItems.Select(i => i.ToString()));
		}

		/// <summary>The lines a text lost (deleted) and gained (inserted) against the old one, in order; null lists when it has none.</summary>
		public static Changes GetChanges(string oldText, string newText)
		{
			// Line ends are normalized, so CRLF and LF texts compare line by line. A null or empty
			// text becomes a single empty line.
			var a = (oldText ?? string.Empty).Replace("\r\n", "\n").Split('\n');
			var b = (newText ?? string.Empty).Replace("\r\n", "\n").Split('\n');
			var items = difference.Diff.DiffLines(a, b);
			// Each list is created only when first needed, so a text with no deletions, or no
			// insertions, leaves that list null.
			var changes = new Changes();
			foreach (var it in items)
			{
				if (it.deletedA > 0)
				{
					if (changes.deleted == null) changes.deleted = new List<string>();
					changes.deleted.AddRange(a.Skip(it.StartA).Take(it.deletedA));
				}
				if (it.insertedB > 0)
				{
					if (changes.inserted == null) changes.inserted = new List<string>();
					changes.inserted.AddRange(b.Skip(it.StartB).Take(it.insertedB));
				}
			}
			return changes;
		}

		/// <summary>
		/// Parses a table into category lists. Properties that are not arrays, such as Version or
		/// an Environment object, are skipped; empty or non-object text gives an empty map.
		/// </summary>
		static Dictionary<string, List<string>> categories(string table)
		{
			var res = new Dictionary<string, List<string>>();
			if (string.IsNullOrEmpty(table))
				return res;
			var t = JsonMapper.ToObject(table);
			if (t == null || !t.IsObject)
				return res;
			foreach (var p in t.Properties())
			{
				if (p.Value == null || !p.Value.IsArray)
					continue;
				var items = new List<string>(p.Value.Count);
				foreach (JsonData v in p.Value)
					items.Add(v.IsString ? (string)v : v.ToJson());
				res[p.Key] = items;
			}
			return res;
		}

		/// <summary>By category, the chunks the new table gained and lost against the old one
		/// (onlyChanged: categories that did not change are left out).</summary>
		public static void GetChangedChunks(string oldTable, string newTable, bool onlyChanged, out IDictionary<string, Changes> categoryMap)
		{
			var a = categories(oldTable);
			var b = categories(newTable);
			categoryMap = new Dictionary<string, Changes>();
			// The union includes categories found in only one table; the missing side's list stays
			// null.
			foreach (var key in a.Keys.Union(b.Keys))
			{
				List<string> oldItems, newItems;
				a.TryGetValue(key, out oldItems);
				b.TryGetValue(key, out newItems);
				var changes = Changes.Get(oldItems, newItems);
				// With onlyChanged set, a category that gained and lost nothing is left out of the
				// map.
				if (onlyChanged && changes.inserted.Count == 0 && changes.deleted.Count == 0)
					continue;
				categoryMap[key] = changes;
			}
		}

		/// <summary>The ids of the chunks a category gained (null when the changes are unknown: all are to be taken).</summary>
		public static HashSet<ulong> GetInsertedChunks(IDictionary<string, Changes> categoryChanges, string category)
		{
			Changes changes;
			// A missing map or category yields null, which means every chunk must be taken. An
			// empty set means that none were gained.
			if (categoryChanges == null || !categoryChanges.TryGetValue(category, out changes))
				return null;
			var ids = new HashSet<ulong>();
			if (changes.inserted != null)
				foreach (var s in changes.inserted)
				{
					ulong id;
					// Quotes and spaces are trimmed in case an entry kept its JSON quoting.
					// Entries that do not parse as unsigned integers, such as Base64 data, are
					// skipped.
					if (ulong.TryParse(s.Trim('"', ' '), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
						ids.Add(id);
				}
			return ids;
		}
	}
}
