/*
 * Chunk is the common base: it has a hash, exposes its data and reloads from a stream. JsonChunk
 * rebuilds its public fields and properties from JSON text. BinaryChunk keeps raw bytes in a
 * HierStream. The scene classes below extend one or the other. References between elements, such
 * as a surface's material or an object's mesh, are object references whose Id Serializer's
 * SceneBuilder resolves after parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// The scene model: a scene is lists of chunks (objects, meshes, materials, textures, lights, light maps), each
// kept in the cloud by the hash of its data. Description chunks (objects, materials, lights) are JSON of their
// fields (members marked Hidden are left out); binary chunks (meshes, textures) are their bytes.
namespace vib.scene
{
	// keeps a member out of the chunk's JSON
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class HiddenAttribute : Attribute
	{
	}

	public interface ISceneElement
	{
		int Id { get; set; }
	}

	public abstract class Chunk
	{
		/// <summary>
		/// Hidden, so JsonChunk.SetData keeps the instance's hash when it reloads the fields.
		/// </summary>
		[Hidden] public ulong Hash;

		// the chunk's data: JSON text (description chunks) or bytes (binary chunks)
		[Hidden] public abstract object Data { get; }

		public abstract void SetData(Stream stream);

		protected static byte[] readAll(Stream stream)
		{
			// A seekable stream is rewound so the whole data is read; a non-seekable stream is
			// read from its current position.
			if (stream.CanSeek)
				stream.Position = 0;
			var ms = new MemoryStream();
			stream.CopyTo(ms);
			return ms.ToArray();
		}
	}

	// a chunk whose data is the JSON of its fields; SetData reads the fields from JSON
	public abstract class JsonChunk : Chunk
	{
		public override object Data { get { return LitJson.JsonMapper.ToJson(this); } }

		public override void SetData(Stream stream)
		{
			var text = Encoding.UTF8.GetString(readAll(stream));
			// Parses into a new object of the runtime type and copies the values onto this
			// instance, so existing references to this chunk stay valid.
			var parsed = LitJson.JsonMapper.ToObject(text, GetType());
			foreach (var f in GetType().GetFields())
				if (!f.IsInitOnly && !f.IsLiteral && !f.IsStatic && f.GetCustomAttributes(typeof(HiddenAttribute), true).Length == 0)
					f.SetValue(this, f.GetValue(parsed));
			foreach (var p in GetType().GetProperties())
				if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.GetCustomAttributes(typeof(HiddenAttribute), true).Length == 0)
					p.SetValue(this, p.GetValue(parsed, null), null);
		}
	}

	// a chunk whose data are bytes (kept in a HierStream when the scene uses file streams)
	public abstract class BinaryChunk : Chunk
	{
		[Hidden] public HierStream RawData;

		public override object Data { get { return RawData == null ? null : RawData.ToArray(); } }

		public override void SetData(Stream stream)
		{
			var hs = stream as HierStream;
			// A HierStream is kept as it is; any other stream is read whole and turned into one
			// through HierStream's conversion from byte[].
			RawData = hs ?? (HierStream)readAll(stream);
		}
	}

	public class Texture : BinaryChunk, ISceneElement
	{
		public int Id { get; set; }
		public string FileName;
		public int width, height;
	}

	public class LightMapTexture : Texture
	{
		// the pixel format of the light map (3: RGB24)
		public int Format = 3;
	}

	public class Material : JsonChunk, ISceneElement
	{
		public int Id { get; set; }
		public string name;
		public int type;
		public Vector4 color;
		public Texture DiffuseMap, SpecularMap, NormalMap;
	}

	public class Surface
	{
		public Material Material;
		public int firstIndex, indexCount;
	}

	public class Lod
	{
		public List<Surface> Surfaces = new List<Surface>();
	}

	public class Mesh : BinaryChunk, ISceneElement
	{
		public int Id { get; set; }
		/// <summary>
		/// Hidden from the JSON; Serializer writes the levels in each mesh's binary header instead.
		/// </summary>
		[Hidden] public List<Lod> Lods = new List<Lod>();

		// the buffer the parser shares between meshes while a scene loads
		internal static byte[] internalBuffer;

		/// <summary>
		/// Drops the reference so the shared buffer can be collected.
		/// </summary>
		public static void CleanupInternalData() { internalBuffer = null; }
	}

	// a light map of an object: which light map texture, and where in it
	public class ObjectLightMap
	{
		public int LightMapTextureId;
		public Vector4 scaleOffset;
	}

	public class Object : JsonChunk, ISceneElement
	{
		public int Id { get; set; }
		public string name;
		/// <summary>
		/// A parsed object's mesh is replaced by SceneBuilder with the parsed mesh of the same Id.
		/// </summary>
		public Mesh Mesh;
		public Matrix3x3 rotation;
		public Vector3 position;
		public Vector3 scale;
		public List<ObjectLightMap> lightMaps = new List<ObjectLightMap>();
	}

	public class Light : JsonChunk, ISceneElement
	{
		public int Id { get; set; }
		public int type;
		// the index of the object the light belongs to
		public int objCount;
		public Vector3 color;
		public float intensity;
		public bool shadows;
	}
}
