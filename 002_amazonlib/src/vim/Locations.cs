/*
 * Holds location records for a project's files, scene files, paths, scene trees, tracks and
 * sheets, each with a SerializeToBytes/Deserialize pair built on numbered fields handed to Pb.
 * Writers and readers must use the same field numbers. Each reader callback claims the numbers it
 * knows by returning true and returns false for the rest. ItemLocation is the shared element:
 * LocationList writes a list of them under one number and, on reading, appends one item per
 * occurrence of that number. VimedTreeNode is the exception, as it stores a whole node tree as
 * JSON text in field 1.
 */
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>Where one file of a project content is: its name, sizes and hashes here and in the cloud, and cloud flags.</summary>
	public class ItemLocation
	{
		public string file_name;
		public long size;
		public long cloud_size;
		public ulong hash;
		public ulong cloud_hash;
		public int cloud_flags;

		/// <summary>
		/// Makes count placeholder entries with default fields so a caller can fill them by index.
		/// A count of 0 gives an empty list, and a negative count throws from the List capacity.
		/// </summary>
		public static List<ItemLocation> CreateEmptyList(int count)
		{
			var list = new List<ItemLocation>(count);
			for (int i = 0; i < count; i++)
				list.Add(new ItemLocation());
			return list;
		}

		internal static void Write(Stream s, ItemLocation l)
		{
			// Field numbers 1 to 6 are the format: Read's switch uses the same numbers, so
			// changing one side alone breaks data written before.
			Pb.String(s, 1, l.file_name);
			Pb.Long(s, 2, l.size);
			Pb.Long(s, 3, l.cloud_size);
			// The unsigned hashes go out through an unchecked cast to long, which keeps all 64
			// bits. Read casts back to ulong, so a hash of 0xFFFFFFFFFFFFFFFF travels as -1 and
			// returns unchanged.
			Pb.Long(s, 4, (long)l.hash);
			Pb.Long(s, 5, (long)l.cloud_hash);
			Pb.Long(s, 6, l.cloud_flags);
		}

		/// <summary>
		/// Fields missing from buf keep their defaults (a null name and zeros), and any other field
		/// number is refused by returning false.
		/// </summary>
		internal static ItemLocation Read(byte[] buf)
		{
			var l = new ItemLocation();
			Pb.Read(buf, (f, w, s) =>
			{
				switch (f)
				{
					case 1: l.file_name = Pb.ReadString(s); return true;
					case 2: l.size = Pb.ReadLong(s); return true;
					case 3: l.cloud_size = Pb.ReadLong(s); return true;
					case 4: l.hash = (ulong)Pb.ReadLong(s); return true;
					case 5: l.cloud_hash = (ulong)Pb.ReadLong(s); return true;
					case 6: l.cloud_flags = Pb.ReadInt(s); return true;
				}
				return false;
			});
			return l;
		}

		public static byte[] SerializeToBytes(ItemLocation l) { return Pb.ToBytes(l, Write); }
		public static ItemLocation Deserialize(byte[] buf) { return Read(buf); }
	}

	internal static class LocationList
	{
		public static void Write(Stream s, uint field, List<ItemLocation> items)
		{
			Pb.Messages(s, field, items, ItemLocation.Write);
		}

		/// <summary>
		/// Called for each field the reader meets. It returns false for other numbers so the caller
		/// can try its own fields; on a match it appends one decoded ItemLocation and creates the
		/// list on first use. items stays null if the field never appears, which is why callers
		/// fall back to an empty list.
		/// </summary>
		public static bool Read(uint f, uint field, Stream s, ref List<ItemLocation> items)
		{
			if (f != field) return false;
			if (items == null) items = new List<ItemLocation>();
			items.Add(ItemLocation.Read(Pb.ReadBytes(s)));
			return true;
		}
	}

	/// <summary>The files of a content, one location per path.</summary>
	public class ItemsLocation
	{
		public List<ItemLocation> items = new List<ItemLocation>();

		public static ItemsLocation CreateEmpty(int count)
		{
			return new ItemsLocation { items = ItemLocation.CreateEmptyList(count) };
		}

		public static byte[] SerializeToBytes(ItemsLocation l) { return Pb.ToBytes(l, (s, x) => LocationList.Write(s, 1, x.items)); }

		public static ItemsLocation Deserialize(byte[] buf)
		{
			var l = new ItemsLocation();
			List<ItemLocation> items = null;
			// items is still null when buf holds no field 1 (for example, an empty list was
			// written); the ?? then gives an empty list instead of null.
			Pb.Read(buf, (f, w, s) => LocationList.Read(f, 1, s, ref items));
			l.items = items ?? new List<ItemLocation>();
			return l;
		}
	}

	/// <summary>The scene files (vimeds) of a CAD document.</summary>
	public class VimedsLocation
	{
		public List<ItemLocation> list = new List<ItemLocation>();

		public static byte[] SerializeToBytes(VimedsLocation l) { return Pb.ToBytes(l, (s, x) => LocationList.Write(s, 1, x.list)); }

		public static VimedsLocation Deserialize(byte[] buf)
		{
			List<ItemLocation> items = null;
			Pb.Read(buf, (f, w, s) => LocationList.Read(f, 1, s, ref items));
			return new VimedsLocation { list = items ?? new List<ItemLocation>() };
		}
	}

	/// <summary>A path of names (a document part inside its document: view, sheet...).</summary>
	public class PathLocation
	{
		public List<string> items = new List<string>();

		public static byte[] SerializeToBytes(PathLocation l) { return Pb.ToBytes(l, (s, x) => Pb.Strings(s, 1, x.items)); }

		/// <summary>
		/// Each field-1 entry appends one string, so the path comes back in the order it was
		/// written.
		/// </summary>
		public static PathLocation Deserialize(byte[] buf)
		{
			var l = new PathLocation();
			Pb.Read(buf, (f, w, s) =>
			{
				if (f != 1) return false;
				l.items.Add(Pb.ReadString(s));
				return true;
			});
			return l;
		}
	}

	/// <summary>The tree of a CAD document's scene files (links between documents).</summary>
	public class LinkLocation
	{
		public VimedTreeNode root;

		public static byte[] SerializeToBytes(LinkLocation l) { return Pb.ToBytes(l, (s, x) => Pb.Message(s, 1, x.root, VimedTreeNode.Write)); }

		public static LinkLocation Deserialize(byte[] buf)
		{
			var l = new LinkLocation();
			Pb.Read(buf, (f, w, s) =>
			{
				if (f != 1) return false;
				// If field 1 is absent, root stays null; if it appears twice, the last one wins.
				l.root = VimedTreeNode.Read(Pb.ReadBytes(s));
				return true;
			});
			return l;
		}
	}

	/// <summary>A node of a document's scene tree: the index of its scene file, its source and placement, its children.</summary>
	public class VimedTreeNode
	{
		public int index = -1;
		public string source_id;
		public string vimed_id;
		public Transform_d transform;
		public AABB_d aabb;
		public List<VimedTreeNode> childs;

		internal static void Write(Stream s, VimedTreeNode n)
		{
			// The whole node, children included, is mapped by LitJson into JSON and written as
			// UTF-8 bytes in field 1. The tree's shape therefore lives in the JSON, not in
			// numbered fields.
			Pb.Bytes(s, 1, System.Text.Encoding.UTF8.GetBytes(LitJson.JsonMapper.ToJson(n)));
		}

		internal static VimedTreeNode Read(byte[] buf)
		{
			VimedTreeNode n = null;
			Pb.Read(buf, (f, w, s) =>
			{
				if (f != 1) return false;
				n = LitJson.JsonMapper.ToObject<VimedTreeNode>(Pb.ReadString(s));
				return true;
			});
			// Without field 1, an empty node is returned instead of null; its index is -1 and its
			// childs is null.
			return n ?? new VimedTreeNode();
		}
	}

	/// <summary>A video track's files (the track, its preview and its thumbnail).</summary>
	public class TrackLocation
	{
		public string file_name;
		/// <summary>The track's length and its first frame (preview image name).</summary>
		public float durationMS;
		public string firstFrame;
		public List<ItemLocation> items = new List<ItemLocation>();

		public static byte[] SerializeToBytes(TrackLocation l)
		{
			// durationMS is widened to double on write and narrowed back to float on read.
			// Deserialize matches fields by number, so their order on the wire is free.
			return Pb.ToBytes(l, (s, x) => { Pb.String(s, 1, x.file_name); LocationList.Write(s, 2, x.items); Pb.Double(s, 3, x.durationMS); Pb.String(s, 4, x.firstFrame); });
		}

		public static TrackLocation Deserialize(byte[] buf)
		{
			var l = new TrackLocation();
			List<ItemLocation> items = null;
			Pb.Read(buf, (f, w, s) =>
			{
				if (f == 1) { l.file_name = Pb.ReadString(s); return true; }
				if (f == 3) { l.durationMS = (float)Pb.ReadDouble(s); return true; }
				if (f == 4) { l.firstFrame = Pb.ReadString(s); return true; }
				// Fields 1, 3 and 4 are handled here. Every other field goes to LocationList.Read,
				// which claims only field 2.
				return LocationList.Read(f, 2, s, ref items);
			});
			l.items = items ?? new List<ItemLocation>();
			return l;
		}
	}

	/// <summary>A sheet's files (its images) and its description.</summary>
	public class SheetLocation
	{
		public string file_name;
		public SSheet sheet;
		public List<ItemLocation> items = new List<ItemLocation>();

		public static byte[] SerializeToBytes(SheetLocation l)
		{
			return Pb.ToBytes(l, (s, x) =>
			{
				Pb.String(s, 1, x.file_name);
				LocationList.Write(s, 2, x.items);
				Pb.Message(s, 3, x.sheet, SSheet.Write);
			});
		}

		public static SheetLocation Deserialize(byte[] buf)
		{
			var l = new SheetLocation();
			List<ItemLocation> items = null;
			Pb.Read(buf, (f, w, s) =>
			{
				if (f == 1) { l.file_name = Pb.ReadString(s); return true; }
				// Field 3 holds the nested SSheet; without it, sheet stays null.
				if (f == 3) { l.sheet = SSheet.Read(Pb.ReadBytes(s)); return true; }
				return LocationList.Read(f, 2, s, ref items);
			});
			l.items = items ?? new List<ItemLocation>();
			return l;
		}
	}
}
