/*
 * Plain data for a viewer scene: value structs for vectors, colours and rotations, and definition
 * classes for placed objects, materials, surface spans, light maps, levels, textures, levels of
 * detail and colliders, all gathered under SceneDef. Index fields point into the scene's lists,
 * and where a field starts at -1 that value means no reference. Besides the data, only
 * Transform_d's axis and origin getters and ObjectDef's layer mapping compute anything here.
 * SceneDefs.Pb.cs writes these classes as protobuf fields and reads them back through the same
 * fields.
 */
using System;
using System.Collections.Generic;

// The viewer scene's definitions (format 2) as the viewer's SceneBuilder2 reads them: objects, materials, surfaces,
// light maps, levels, the environment, and the value types they hold.
namespace vim
{
	public struct Vector2
	{
		public float x, y;
	}

	public struct Vector4
	{
		public float x, y, z, w;
	}

	public struct Color
	{
		public float r, g, b, a;
	}

	public struct Vector3d
	{
		public double x, y, z;

		public Vector3d(double x, double y, double z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}

	/// <summary>A placement's axes (the scaled columns of its rotation) and origin.</summary>
	public partial class Transform_d
	{
		Vector3d column(int c)
		{
			// The rotation array is read row by row, nine entries, so column c is entries c, 3+c
			// and 6+c, each multiplied by the one scale factor. Example: column(1) gives
			// (rotation[1], rotation[4], rotation[7]) times scale.
			return new Vector3d(rotation[c] * scale, rotation[3 + c] * scale, rotation[6 + c] * scale);
		}

		public Vector3d BasisX { get { return column(0); } }
		public Vector3d BasisY { get { return column(1); } }
		public Vector3d BasisZ { get { return column(2); } }
		/// <summary>
		/// The origin is the first three entries of position as they are, with no rotation or scale
		/// applied.
		/// </summary>
		public Vector3d Orig { get { return new Vector3d(position[0], position[1], position[2]); } }
	}

	/// <summary>A rotation matrix, row by row (m row column).</summary>
	public struct Matrix3x3
	{
		public float m00, m01, m02, m10, m11, m12, m20, m21, m22;
	}

	/// <summary>A span of a mesh's indices drawn with one material (and light map, -1: none).</summary>
	public class SurfaceDef
	{
		/// <summary>
		/// Stored as is in the scene file; the two indices below are stored plus one, so a
		/// lightmap_index of -1 is written as an omitted zero and read back as -1.
		/// </summary>
		public int indicesCount;
		public int material_index;
		public int lightmap_index = -1;
	}

	/// <summary>A light map of an object: the texture and the part of it the object uses.</summary>
	public class LightMapDef
	{
		/// <summary>
		/// Stored as is, so index 0 is not written and reads back as the default 0.
		/// </summary>
		public int texture_index;
		public Vector2 offset;
		public Vector2 scale;
	}

	/// <summary>A level (storey) of the building: its id, name and elevation.</summary>
	public class LevelDef
	{
		public int id;
		public string name;
		public float elevation;
	}

	/// <summary>A placed mesh: where it stands, what it is, how it is lit (light maps, or an ambient cube of 6 colours).</summary>
	public class ObjectDef
	{
		public int mesh_index;
		public Vector3 position;
		public Matrix3x3 rotation;
		public Vector3 scale;
		/// <summary>The object's kind (a layer of the model); see type2ObjectLayer.</summary>
		public int objectType;
		/// <summary>Index in SceneDef.semanticTypes, where the scene has them.</summary>
		public int semanticType = -1;
		/// <summary>
		/// Null when the object has no light maps: the reader creates the list only on the first
		/// light map it meets.
		/// </summary>
		public List<LightMapDef> lightMaps;
		/// <summary>
		/// Each colour is written as its own repeated field and read back appended in file order,
		/// so the order of the 6 colours survives a round trip; null writes nothing.
		/// </summary>
		public List<Color> ambientCube;

		/// <summary>The first Unity layer free for the user (0-7 are the engine's): object kinds are kept from there on.</summary>
		const int FirstObjectLayer = 8;

		/// <summary>The Unity layer that holds objects of a kind (kinds past the last layer share it).</summary>
		public static int type2ObjectLayer(int objectType)
		{
			// Negative kinds fall to layer 8, and the sum is capped at 31, the last of Unity's 32
			// layers. Example: kind 3 gives 11, kind -2 gives 8, kind 40 gives 31.
			return Math.Min(FirstObjectLayer + Math.Max(objectType, 0), 31);
		}
	}

	public class MaterialDef
	{
		public enum MaterialType
		{
			Base = 0,
			Chrome = 2,
			Water = 3,
			Terrain = 5,
			Grass_small_0 = 6,
			Grass_normal_0 = 7,
			Grass_big_0 = 8,
		}

		/// <summary>
		/// Stored as its number; a number with no enum member is cast back unchanged on reading.
		/// </summary>
		public MaterialType materialType;
		/// <summary>1: water, 2: alpha tested.</summary>
		public int flags;
		public Color diffuse;
		public Color specular;
		public float transparency;
		public float emission;
		public float glossness;
		public float bumpAmount;
		public float alphaTestValue;
		/// <summary>The textures (indices in SceneDef.textures, -1: none) and how they lie on the surface.</summary>
		public int diffuseMap_index = -1;
		public int normalMap_index = -1;
		public Vector2 offset;
		public Vector2 scale;
		/// <summary>
		/// Like the other single floats here, stored as an 8-byte double, left out when zero, and
		/// narrowed back to float on reading.
		/// </summary>
		public float angle;
	}

	/// <summary>The scene's lighting, sun, sky box, watermark and sketch mode.</summary>
	public class EnvironmentDef
	{
		public enum LightingType
		{
			NONE = 0,
			full = 1,
			LIGHTMAP = 2,
		}

		/// <summary>
		/// Written as its number; NONE (0) is not written at all, so it is also what a scene
		/// without the field reads as.
		/// </summary>
		public LightingType type;
		/// <summary>Where the sun stands: the site's latitude, the date and time, and the model's rotation from north.</summary>
		public int latitude;
		public int month;
		public int day;
		public int hour;
		public int minutes;
		public int rotation;
		/// <summary>The 6 sky box faces (indices in SceneDef.textures).</summary>
		public List<int> skyBoxTextures_index = new List<int>();
		/// <summary>
		/// Stored plus one, so -1 (no watermark) is an omitted zero in the file.
		/// </summary>
		public int watermarkTexture_index = -1;
		public bool sketchMode;
		public bool sketchThickLine;
	}

	public partial class TextureDef
	{
		public enum ImageFormat
		{
			Undefined = 0,
			PNG = 1,
			DXT1 = 2,
			DXT5 = 3,
			PVRTCI_2bpp_RGB = 4,
			PVRTCI_2bpp_RGBA = 5,
			PVRTCI_4bpp_RGB = 6,
			PVRTCI_4bpp_RGBA = 7,
		}

		/// <summary>
		/// Stored as its number in field 2 of the texture's stored element.
		/// </summary>
		public ImageFormat format;
		/// <summary>The texture's source file (null when it has none).</summary>
		public string original;
		public int width;
		public int height;
		/// <summary>The texture's average colour (a grass material's grass colour).</summary>
		public Color color;
	}

	public partial class LodDef
	{
		/// <summary>Which vertex attributes the level has (flags; 0: it has no data).</summary>
		public int exist;
		public int verticesCount;
		public List<SurfaceDef> surfaces = new List<SurfaceDef>();
		/// <summary>
		/// These bools mirror the exist bits (see LodDef.ExistFlags and SetExist); writing ORs
		/// exist with them, so a bit set on either side is kept.
		/// </summary>
		public bool exist_normals;
		public bool exist_tangents;
		public bool exist_colors;
		public bool exist_uv1;
		public bool exist_uv2;
		/// <summary>Vertex lighting (light map or ambient) baked in the colours.</summary>
		public bool exist_lights;
		/// <summary>The squared size from which this level of detail is shown.</summary>
		public float square;
	}

	public partial class ColliderDef
	{
		public int verticesCount;
		public List<SurfaceDef> surfaces = new List<SurfaceDef>();
	}

	public partial class TreeDef
	{
		public enum Format
		{
			/// <summary>
			/// The only tree format; as 0 it is never written, and a tree without the field reads
			/// back as BVH.
			/// </summary>
			BVH = 0,
		}

		public Format format;
	}

	public partial class ObjectColliderDef
	{
		/// <summary>The object's name and its family's (e.g. "Rooms"); the viewer puts an empty string for none.</summary>
		public string name;
		public string family_name;
		/// <summary>The object's id in the CAD app it came from, and in the project.</summary>
		public string authoring_tool_id;
		public long evvirel_id;
		/// <summary>The discipline (architecture, structure, ...) the object belongs to, as the project numbers them.</summary>
		public int discipline;
		public int collider_index;
		public Vector3 position;
		public Matrix3x3 rotation;
		public Vector3 scale;
		public int objectType;
		public int semanticType = -1;
		/// <summary>The object's description and group (-1: none), as 64-bit indices.</summary>
		public long obj_descriptor_index64 = -1;
		/// <summary>
		/// Both are stored plus one, so -1 is an omitted zero and reads back as -1.
		/// </summary>
		public long parent_group_index64 = -1;
	}

	public partial class SceneDef
	{
		public List<ObjectDef> objects = new List<ObjectDef>();
		public List<MaterialDef> materials = new List<MaterialDef>();
		/// <summary>
		/// Starts non-null: a scene read without an environment field keeps this default object.
		/// </summary>
		public EnvironmentDef environment = new EnvironmentDef();
		/// <summary>
		/// Unlike the other lists this starts null and is created on the first semantic type read,
		/// so null means the scene has none.
		/// </summary>
		public List<string> semanticTypes;
		public List<LevelDef> levels = new List<LevelDef>();
	}
}

namespace vim.format
{
	/// <summary>Three integers (SceneBuilder2 names it int3).</summary>
	public struct int3
	{
	}
}
