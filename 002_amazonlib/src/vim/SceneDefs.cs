/*
 * Defines a viewer scene's definition and the records it refers to, and writes and reads them as
 * protobuf fields through Pb. SceneDef.Serialize writes the version, the blobs and each kind of
 * stored element under a field number of its own, with every element carrying a nested StorageDef
 * (blob index, offset, length) that locates its data. Deserialize loads the whole stream into
 * memory and dispatches on the field number, passing any field it does not handle to readScene.
 * ObjectDescripData holds the name/value properties kept in such spans. SceneDescContent's
 * location encoding is the same as the scene's field 14.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>A file of a viewer scene (format 2): its name, whether it is deflated, its hash and packing ratio.</summary>
	public class BlobDef
	{
		/// <summary>
		/// Written as a long in field 2 and read back by a plain cast, so a number with no name
		/// here still round-trips as an unnamed enum value.
		/// </summary>
		public enum Format
		{
			raw = 0,
			zip = 1,
			/// <summary>The elements are files of their own (not spans of one blob).</summary>
			separated_files = 2,
			/// <summary>An asset bundle of the viewer.</summary>
			bundle = 3,
		}

		public string path;
		public Format format;
		public ulong hash;
		/// <summary>
		/// Stays 1 when field 4 is absent from the bytes being read.
		/// </summary>
		public float CompressedRatio = 1f;

		/// <summary>
		/// Field numbers 1 to 4 must stay the same as those Read switches on, or stored scenes read
		/// back into the wrong members.
		/// </summary>
		internal static void Write(Stream s, BlobDef b)
		{
			Pb.String(s, 1, b.path);
			Pb.Long(s, 2, (long)b.format);
			// The unsigned hash is cast to long for the varint and cast back to ulong in Read,
			// which keeps all 64 bits.
			Pb.Long(s, 3, (long)b.hash);
			// Widened to double on write and narrowed in Read; float to double to float is exact,
			// so a ratio of 0.37f comes back as 0.37f.
			Pb.Double(s, 4, b.CompressedRatio);
		}

		internal static BlobDef Read(byte[] buf)
		{
			var b = new BlobDef();
			// Each case consumes its field's value from s and returns true; any other field number
			// returns false and is left to Pb.Read.
			Pb.Read(buf, (f, w, s) =>
			{
				switch (f)
				{
					case 1: b.path = Pb.ReadString(s); return true;
					case 2: b.format = (Format)Pb.ReadInt(s); return true;
					case 3: b.hash = (ulong)Pb.ReadLong(s); return true;
					case 4: b.CompressedRatio = (float)Pb.ReadDouble(s); return true;
				}
				return false;
			});
			return b;
		}
	}

	/// <summary>Where a scene element's data is: a span (offset, length) of a blob.</summary>
	public class StorageDef
	{
		public int blob_index;
		public long offset;
		/// <summary>
		/// Byte count of the span, read or written together with offset as field 3.
		/// </summary>
		public long lenght;

		internal static void Write(Stream s, StorageDef d)
		{
			Pb.Long(s, 1, d.blob_index);
			Pb.Long(s, 2, d.offset);
			Pb.Long(s, 3, d.lenght);
		}

		internal static StorageDef Read(byte[] buf)
		{
			var d = new StorageDef();
			Pb.Read(buf, (f, w, s) =>
			{
				switch (f)
				{
					case 1: d.blob_index = Pb.ReadInt(s); return true;
					case 2: d.offset = Pb.ReadLong(s); return true;
					case 3: d.lenght = Pb.ReadLong(s); return true;
				}
				return false;
			});
			return d;
		}
	}

	/// <summary>A scene element kept in a blob span (texture, light map, collider, objects tree, object description).</summary>
	public class StoredDef
	{
		public StorageDef storage;

		internal static void Write(Stream s, StoredDef d)
		{
			Pb.Message(s, 1, d.storage, StorageDef.Write);
		}

		/// <summary>
		/// Shared by every StoredDef subclass, since they only differ in type; T is created first
		/// so the result is never null, though storage stays null when field 1 is absent.
		/// </summary>
		internal static T Read<T>(byte[] buf) where T : StoredDef, new()
		{
			var d = new T();
			Pb.Read(buf, (f, w, s) =>
			{
				if (f != 1) return false;
				d.storage = StorageDef.Read(Pb.ReadBytes(s));
				return true;
			});
			return d;
		}
	}

	public partial class TextureDef : StoredDef { }
	public partial class LodDef : StoredDef { }
	public partial class ColliderDef : StoredDef { }
	public class ObjectDescripDef : StoredDef { }
	public partial class TreeDef : StoredDef { }

	/// <summary>A mesh: its levels of detail.</summary>
	public class MeshDef
	{
		/// <summary>
		/// Serialized as one nested message per mesh, holding its lods as repeated field 1.
		/// </summary>
		public List<LodDef> lods = new List<LodDef>();
	}

	/// <summary>An object's collider: the scene it belongs to and its properties row in the project database.</summary>
	public partial class ObjectColliderDef
	{
		public int DB_SceneIndex;
		public long DB_PropsId;
		/// <summary>Its object's description (index in objectsDescrip) and the entry in it (-1: none).</summary>
		public int obj_descriptor_index = -1;
		public int descriptor_index = -1;
	}

	/// <summary>Where the project stands on the earth.</summary>
	public class SProjectLocation
	{
		public double Angle;
		public double EastWest;
		public double NorthSouth;
		public double Elevation;
	}

	/// <summary>
	/// The definition of a viewer scene (format 2, the "scene" file): its blobs and, by kind, its elements with
	/// where their data is. Kept as protobuf.
	/// </summary>
	public partial class SceneDef
	{
		public const int MajorVersion = 2;
		public const int MinorVersion = 0;

		/// <summary>
		/// Set to the constants for new definitions; Deserialize overwrites them with the values
		/// stored in the file.
		/// </summary>
		public int major_version = MajorVersion;
		public int minor_version = MinorVersion;
		public List<BlobDef> blobs = new List<BlobDef>();
		public List<TextureDef> textures = new List<TextureDef>();
		/// <summary>
		/// Null rather than empty when absent: writeStored skips null lists and Deserialize only
		/// creates them on the first field 5 or 6, so an empty list is read back as null.
		/// </summary>
		public List<TextureDef> textures_dxt;
		public List<TextureDef> textures_pvrtc;
		public List<TextureDef> lightMaps = new List<TextureDef>();
		public List<MeshDef> meshes = new List<MeshDef>();
		public List<ColliderDef> colliders = new List<ColliderDef>();
		public List<ObjectDescripDef> objectsDescrip = new List<ObjectDescripDef>();
		public List<ObjectColliderDef> objectsCollider = new List<ObjectColliderDef>();
		public TreeDef tree_objects;
		public TreeDef tree_colliders;
		public SProjectLocation project_location = new SProjectLocation();

		/// <summary>Versions this code reads: the same major, any minor.</summary>
		public static bool IsSupportedVersion(int major, int minor)
		{
			// The minor version is not compared, so 2.5 is accepted while 3.0 or 1.9 is not.
			return major == MajorVersion && minor >= 0;
		}

		static void writeStored<T>(Stream s, uint field, List<T> list) where T : StoredDef
		{
			// Writes one field per element, with the same field number repeated, so the list order
			// is the order in the file.
			if (list == null) return;
			foreach (var d in list) Pb.Bytes(s, field, storedBytes(d));
		}

		public static void Serialize(Stream stream, SceneDef d)
		{
			Pb.Long(stream, 1, d.major_version);
			Pb.Long(stream, 2, d.minor_version);
			Pb.Messages(stream, 3, d.blobs, BlobDef.Write);
			writeStored(stream, 4, d.textures);
			writeStored(stream, 5, d.textures_dxt);
			writeStored(stream, 6, d.textures_pvrtc);
			writeStored(stream, 7, d.lightMaps);
			// Each mesh becomes a nested message whose lods are written with writeStored under
			// field 1, matching case 8 of Deserialize.
			foreach (var m in d.meshes)
				Pb.Bytes(stream, 8, Pb.ToBytes(m, (s, x) => writeStored(s, 1, x.lods)));
			writeStored(stream, 9, d.colliders);
			writeStored(stream, 10, d.objectsDescrip);
			foreach (var o in d.objectsCollider)
				Pb.Bytes(stream, 11, Pb.ToBytes(o, writeObjectCollider));
			// Both trees are optional and are written only when set, so on reading they stay null
			// when their field is absent.
			if (d.tree_objects != null) Pb.Bytes(stream, 12, storedBytes(d.tree_objects));
			if (d.tree_colliders != null) Pb.Bytes(stream, 13, storedBytes(d.tree_colliders));
			// A location is always written; when it is null a default one with all four values at
			// zero is used.
			Pb.Bytes(stream, 14, Pb.ToBytes(d.project_location ?? new SProjectLocation(), SceneDescContent.WriteLocation));
			// Written after all the fields above, which Deserialize handles itself.
			writeScene(stream, d);
		}

		public static SceneDef Deserialize(Stream stream)
		{
			// Pb.Read works on a byte array, so the whole stream is copied into memory first.
			var ms = new MemoryStream();
			stream.CopyTo(ms);
			var d = new SceneDef { blobs = new List<BlobDef>() };
			Pb.Read(ms.ToArray(), (f, w, s) =>
			{
				switch (f)
				{
					case 1: d.major_version = Pb.ReadInt(s); return true;
					case 2: d.minor_version = Pb.ReadInt(s); return true;
					case 3: d.blobs.Add(BlobDef.Read(Pb.ReadBytes(s))); return true;
					case 4: d.textures.Add(readStored<TextureDef>(Pb.ReadBytes(s))); return true;
					// Creates the list on the first field 5, keeping it null for files that have
					// no such textures.
					case 5: (d.textures_dxt ?? (d.textures_dxt = new List<TextureDef>())).Add(readStored<TextureDef>(Pb.ReadBytes(s))); return true;
					case 6: (d.textures_pvrtc ?? (d.textures_pvrtc = new List<TextureDef>())).Add(readStored<TextureDef>(Pb.ReadBytes(s))); return true;
					case 7: d.lightMaps.Add(readStored<TextureDef>(Pb.ReadBytes(s))); return true;
					case 8:
						// Each mesh is a nested message: field 1 adds one LodDef per occurrence
						// and any other field is rejected.
						d.meshes.Add(Pb.Read(Pb.ReadBytes(s), new MeshDef(), (mesh, f2, s2) =>
						{
							if (f2 != 1) return false;
							mesh.lods.Add(readStored<LodDef>(Pb.ReadBytes(s2)));
							return true;
						}));
						return true;
					case 9: d.colliders.Add(readStored<ColliderDef>(Pb.ReadBytes(s))); return true;
					case 10: d.objectsDescrip.Add(StoredDef.Read<ObjectDescripDef>(Pb.ReadBytes(s))); return true;
					case 11: d.objectsCollider.Add(Pb.Read(Pb.ReadBytes(s), new ObjectColliderDef(), readObjectCollider)); return true;
					case 12: d.tree_objects = readStored<TreeDef>(Pb.ReadBytes(s)); return true;
					case 13: d.tree_colliders = readStored<TreeDef>(Pb.ReadBytes(s)); return true;
					// Reads into the project_location that the constructor already created instead
					// of replacing it.
					case 14: Pb.Read(Pb.ReadBytes(s), d.project_location, SceneDescContent.ReadLocation); return true;
				}
				// Any field number from 1 to 14 has already returned above, so readScene sees only
				// the others.
				return readScene(d, f, s);
			});
			return d;
		}
	}

	/// <summary>A name/value property of an object (key may be "group" + delimiter + key0).</summary>
	public class EntryStringString
	{
		public string key;
		public string value;
		public string key0;
		public string group;
	}

	/// <summary>The properties of an object (also a stored file's metadata): a list of name/value entries.</summary>
	public class ObjectDescripData
	{
		/// <summary>
		/// Only key and value are serialized; key0 and group are not written, so they are null
		/// after a round trip.
		/// </summary>
		public List<EntryStringString> descriptions = new List<EntryStringString>();

		public static void Serialize(Stream stream, ObjectDescripData data)
		{
			foreach (var e in data.descriptions)
				Pb.Bytes(stream, 1, Pb.ToBytes(e, (s, x) => { Pb.String(s, 1, x.key); Pb.String(s, 2, x.value); }));
		}

		public static ObjectDescripData Deserialize(Stream stream)
		{
			var ms = new MemoryStream();
			stream.CopyTo(ms);
			return read(ms.ToArray());
		}

		/// <summary>Reads length bytes of the stream (a span of a blob).</summary>
		public static ObjectDescripData DeserializeLength(Stream stream, int length)
		{
			var buf = new byte[length];
			int read = 0;
			// Stream.Read may return fewer bytes than asked, so it loops until all length bytes
			// are in; a length of 0 gives an empty list.
			while (read < length)
			{
				int n = stream.Read(buf, read, length - read);
				// A stream that ends before length bytes are read throws instead of returning
				// partial properties.
				if (n <= 0) throw new EndOfStreamException();
				read += n;
			}
			return ObjectDescripData.read(buf);
		}

		static ObjectDescripData read(byte[] buf)
		{
			var data = new ObjectDescripData();
			Pb.Read(buf, (f, w, s) =>
			{
				if (f != 1) return false;
				data.descriptions.Add(Pb.Read(Pb.ReadBytes(s), new EntryStringString(), (e, f2, s2) =>
				{
					if (f2 == 1) { e.key = Pb.ReadString(s2); return true; }
					if (f2 == 2) { e.value = Pb.ReadString(s2); return true; }
					return false;
				}));
				return true;
			});
			return data;
		}
	}

	/// <summary>The scene description content of a project (its location on the earth).</summary>
	public class SceneDescContent
	{
		public SProjectLocation project_location = new SProjectLocation();

		public static byte[] SerializeToBytes(SceneDescContent c)
		{
			// The content's bytes are the location message itself with no wrapper, the same bytes
			// SceneDef writes in field 14.
			return Pb.ToBytes(c.project_location ?? new SProjectLocation(), WriteLocation);
		}

		public static SceneDescContent Deserialize(byte[] buf)
		{
			var c = new SceneDescContent();
			// Fields are read straight into the location that was created with the content.
			Pb.Read(buf, c.project_location, ReadLocation);
			return c;
		}

		/// <summary>A location's fields (also the scene file's field 14).</summary>
		internal static void WriteLocation(Stream s, SProjectLocation l)
		{
			Pb.Double(s, 1, l.Angle);
			Pb.Double(s, 2, l.EastWest);
			Pb.Double(s, 3, l.NorthSouth);
			Pb.Double(s, 4, l.Elevation);
		}

		internal static bool ReadLocation(SProjectLocation l, uint f, Stream s)
		{
			switch (f)
			{
				case 1: l.Angle = Pb.ReadDouble(s); return true;
				case 2: l.EastWest = Pb.ReadDouble(s); return true;
				case 3: l.NorthSouth = Pb.ReadDouble(s); return true;
				case 4: l.Elevation = Pb.ReadDouble(s); return true;
			}
			return false;
		}
	}

	/// <summary>Where a CAD scene comes from (its source document).</summary>
	public class SceneSrcLocation
	{
		public string source_id;
	}

	/// <summary>An axis-aligned box (double precision).</summary>
	public class AABB_d
	{
		/// <summary>
		/// Three values each, one per axis.
		/// </summary>
		public double[] min = new double[3];
		public double[] max = new double[3];
	}

	/// <summary>A CAD scene file (vimed) with its properties files and the scenes it links, as the viewer loads them.</summary>
	public class VimedSceneDesc
	{
		public string file_name;
		public string full_path;
		public string props_file_name;
		public string props_full_path;
		public string user_props_file_name;
		public string user_props_full_path;
		public string source_id;
		public string scene_id;
		public int node_index;
		public Transform_d transform;
		public AABB_d aabb;
		public List<VimedSceneDesc> linked_scenes;
	}

	/// <summary>A CAD document's scene in a project.</summary>
	public class CadVimedScene
	{
		public SceneSrcLocation source;
		public VimedSceneDesc scene;
		public Transform_d transform;
	}

	/// <summary>A project's own parameters as the viewer gets them.</summary>
	public class ProjectParams
	{
		public string bucket_name;
		public int revision;
		public string revit_file_path;
		public string title;
		public string settings_file;
		public string settings_full_path;
		public string skybox_file;
		public string skybox_full_path;
		public string watermark_file;
		public string watermark_full_path;
	}

	/// <summary>What the viewer needs to open a project (v4): its folders, parameters, CAD scenes and viewer scene.</summary>
	public class ProjectDef
	{
		public string project_path;
		public string project_root_path;
		public ProjectParams prms = new ProjectParams();
		public List<CadVimedScene> scenes = new List<CadVimedScene>();
		public string viewer_scene_def_name;
		public SceneDescContent scene_desc;
		public SceneDescContent scene_desc_import;
	}
}
