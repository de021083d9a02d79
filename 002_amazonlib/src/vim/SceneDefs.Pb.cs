using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	// The fields of the scene's elements in the scene file (protobuf): what SceneBuilder2 reads of each element
	// besides where its data is. Indices that may be -1 are kept plus one; vectors, rotations and colours are packed floats.
	public partial class SceneDef
	{
		static void floats(Stream s, uint field, params float[] values)
		{
			var b = new byte[values.Length * 4];
			// BlockCopy copies the floats' in-memory bytes, 4 per value, and readFloats reverses
			// it; (1, 2, 3) becomes 12 bytes.
			Buffer.BlockCopy(values, 0, b, 0, b.Length);
			Pb.Bytes(s, field, b);
		}

		static float[] readFloats(Stream s)
		{
			var b = Pb.ReadBytes(s);
			// A trailing part of fewer than 4 bytes is dropped; a shorter array than the reader
			// expects is not padded.
			var f = new float[b.Length / 4];
			Buffer.BlockCopy(b, 0, f, 0, f.Length * 4);
			return f;
		}

		static void vec(Stream s, uint field, Vector3 v) { floats(s, field, v.x, v.y, v.z); }
		static void vec(Stream s, uint field, Vector2 v) { floats(s, field, v.x, v.y); }
		static void col(Stream s, uint field, Color c) { floats(s, field, c.r, c.g, c.b, c.a); }
		static void mat(Stream s, uint field, Matrix3x3 m) { floats(s, field, m.m00, m.m01, m.m02, m.m10, m.m11, m.m12, m.m20, m.m21, m.m22); }

		static Vector3 readVec3(Stream s) { var f = readFloats(s); return new Vector3(f[0], f[1], f[2]); }
		static Vector2 readVec2(Stream s) { var f = readFloats(s); return new Vector2 { x = f[0], y = f[1] }; }
		static Color readCol(Stream s) { var f = readFloats(s); return new Color { r = f[0], g = f[1], b = f[2], a = f[3] }; }

		static Matrix3x3 readMat(Stream s)
		{
			var f = readFloats(s);
			return new Matrix3x3 { m00 = f[0], m01 = f[1], m02 = f[2], m10 = f[3], m11 = f[4], m12 = f[5], m20 = f[6], m21 = f[7], m22 = f[8] };
		}

		/// <summary>
		/// Single floats are stored as 8-byte doubles and narrowed back to float here.
		/// </summary>
		static float readFloat(Stream s) { return (float)Pb.ReadDouble(s); }

		static void writeSurfaces(Stream s, uint field, List<SurfaceDef> surfaces)
		{
			// The index count goes as is and both indices plus one: lightmap -1 becomes an omitted
			// 0 and reads back as -1, while 3 is written as 4 and read back as 3.
			Pb.Messages(s, field, surfaces, (s2, x) => { Pb.Long(s2, 1, x.indicesCount); Pb.Long(s2, 2, x.material_index + 1); Pb.Long(s2, 3, x.lightmap_index + 1); });
		}

		static SurfaceDef readSurface(Stream s)
		{
			// Both indices start at -1, so an omitted field reads back as none.
			return Pb.Read(Pb.ReadBytes(s), new SurfaceDef { lightmap_index = -1, material_index = -1 }, (x, f, s2) =>
			{
				switch (f)
				{
					case 1: x.indicesCount = Pb.ReadInt(s2); return true;
					case 2: x.material_index = Pb.ReadInt(s2) - 1; return true;
					case 3: x.lightmap_index = Pb.ReadInt(s2) - 1; return true;
				}
				return false;
			});
		}

		/// <summary>A stored element: its storage (field 1) and its own fields from 2 on.</summary>
		static byte[] storedBytes(StoredDef d)
		{
			return Pb.ToBytes(d, (s, x) =>
			{
				// Field 1 comes first for every stored element; then only the type check matching
				// the element's runtime type adds fields from 2 on.
				StoredDef.Write(s, x);
				var t = x as TextureDef;
				if (t != null)
				{
					Pb.Long(s, 2, (long)t.format);
					Pb.String(s, 3, t.original);
					Pb.Long(s, 4, t.width);
					Pb.Long(s, 5, t.height);
				}
				var l = x as LodDef;
				if (l != null)
				{
					// The exist number is ORed with the bools: exist 1 with exist_uv1 set writes
					// 9.
					Pb.Long(s, 2, l.exist | LodDef.ExistFlags(l));
					Pb.Long(s, 3, l.verticesCount);
					writeSurfaces(s, 4, l.surfaces);
					Pb.Double(s, 5, l.square);
				}
				var c = x as ColliderDef;
				if (c != null)
				{
					Pb.Long(s, 2, c.verticesCount);
					writeSurfaces(s, 3, c.surfaces);
				}
				var tree = x as TreeDef;
				if (tree != null)
					Pb.Long(s, 2, (long)tree.format);
			});
		}

		static T readStored<T>(byte[] buf) where T : StoredDef, new()
		{
			return Pb.Read(buf, new T(), (d, f, s) =>
			{
				// Field 1 is common to all stored types; other numbers mean different fields per
				// type, and one that the element's type does not know falls through to return
				// false and is skipped.
				if (f == 1) { d.storage = StorageDef.Read(Pb.ReadBytes(s)); return true; }
				var t = d as TextureDef;
				if (t != null)
					switch (f)
					{
						case 2: t.format = (TextureDef.ImageFormat)Pb.ReadInt(s); return true;
						case 3: t.original = Pb.ReadString(s); return true;
						case 4: t.width = Pb.ReadInt(s); return true;
						case 5: t.height = Pb.ReadInt(s); return true;
					}
				var l = d as LodDef;
				if (l != null)
					switch (f)
					{
						// SetExist refreshes the bools from the number just read.
						case 2: l.exist = Pb.ReadInt(s); LodDef.SetExist(l); return true;
						case 3: l.verticesCount = Pb.ReadInt(s); return true;
						// Each field 4 appends one surface, so surfaces keep the order they were
						// written in.
						case 4: l.surfaces.Add(readSurface(s)); return true;
						case 5: l.square = readFloat(s); return true;
					}
				var c = d as ColliderDef;
				if (c != null)
					switch (f)
					{
						case 2: c.verticesCount = Pb.ReadInt(s); return true;
						case 3: c.surfaces.Add(readSurface(s)); return true;
					}
				var tree = d as TreeDef;
				if (tree != null && f == 2) { tree.format = (TreeDef.Format)Pb.ReadInt(s); return true; }
				return false;
			});
		}

		static void writeObjectCollider(Stream s, ObjectColliderDef x)
		{
			Pb.Long(s, 1, x.DB_SceneIndex);
			Pb.Long(s, 2, x.DB_PropsId);
			// Indices that may be -1 are stored plus one, here and in fields 4, 15, 16 and 17;
			// readObjectCollider subtracts one from the same fields.
			Pb.Long(s, 3, x.obj_descriptor_index + 1);
			Pb.Long(s, 4, x.descriptor_index + 1);
			Pb.String(s, 5, x.name);
			Pb.String(s, 6, x.family_name);
			Pb.String(s, 7, x.authoring_tool_id);
			Pb.Long(s, 8, x.evvirel_id);
			Pb.Long(s, 9, x.discipline);
			Pb.Long(s, 10, x.collider_index);
			vec(s, 11, x.position);
			mat(s, 12, x.rotation);
			vec(s, 13, x.scale);
			Pb.Long(s, 14, x.objectType);
			Pb.Long(s, 15, x.semanticType + 1);
			Pb.Long(s, 16, x.obj_descriptor_index64 + 1);
			Pb.Long(s, 17, x.parent_group_index64 + 1);
		}

		static bool readObjectCollider(ObjectColliderDef oc, uint f, Stream s)
		{
			switch (f)
			{
				// A field callback for Pb.Read: each known field is set and claimed, any other
				// number returns false and is skipped.
				case 1: oc.DB_SceneIndex = Pb.ReadInt(s); return true;
				case 2: oc.DB_PropsId = Pb.ReadLong(s); return true;
				case 3: oc.obj_descriptor_index = Pb.ReadInt(s) - 1; return true;
				case 4: oc.descriptor_index = Pb.ReadInt(s) - 1; return true;
				case 5: oc.name = Pb.ReadString(s); return true;
				case 6: oc.family_name = Pb.ReadString(s); return true;
				case 7: oc.authoring_tool_id = Pb.ReadString(s); return true;
				case 8: oc.evvirel_id = Pb.ReadLong(s); return true;
				case 9: oc.discipline = Pb.ReadInt(s); return true;
				case 10: oc.collider_index = Pb.ReadInt(s); return true;
				case 11: oc.position = readVec3(s); return true;
				case 12: oc.rotation = readMat(s); return true;
				case 13: oc.scale = readVec3(s); return true;
				case 14: oc.objectType = Pb.ReadInt(s); return true;
				case 15: oc.semanticType = Pb.ReadInt(s) - 1; return true;
				case 16: oc.obj_descriptor_index64 = Pb.ReadLong(s) - 1; return true;
				case 17: oc.parent_group_index64 = Pb.ReadLong(s) - 1; return true;
			}
			return false;
		}

		static void writeObject(Stream s, ObjectDef x)
		{
			Pb.Long(s, 1, x.mesh_index);
			vec(s, 2, x.position);
			mat(s, 3, x.rotation);
			vec(s, 4, x.scale);
			Pb.Long(s, 5, x.objectType);
			Pb.Long(s, 6, x.semanticType + 1);
			// Each light map is its own field 7 message, with its texture index stored as is.
			Pb.Messages(s, 7, x.lightMaps, (s2, l) => { Pb.Long(s2, 1, l.texture_index); vec(s2, 2, l.offset); vec(s2, 3, l.scale); });
			if (x.ambientCube != null)
				foreach (var c in x.ambientCube) col(s, 8, c);
		}

		static ObjectDef readObject(byte[] buf)
		{
			return Pb.Read(buf, new ObjectDef(), (x, f, s) =>
			{
				switch (f)
				{
					case 1: x.mesh_index = Pb.ReadInt(s); return true;
					case 2: x.position = readVec3(s); return true;
					case 3: x.rotation = readMat(s); return true;
					case 4: x.scale = readVec3(s); return true;
					case 5: x.objectType = Pb.ReadInt(s); return true;
					case 6: x.semanticType = Pb.ReadInt(s) - 1; return true;
					case 7:
						(x.lightMaps ?? (x.lightMaps = new List<LightMapDef>())).Add(Pb.Read(Pb.ReadBytes(s), new LightMapDef(), (l, f2, s2) =>
						{
							switch (f2)
							{
								case 1: l.texture_index = Pb.ReadInt(s2); return true;
								case 2: l.offset = readVec2(s2); return true;
								case 3: l.scale = readVec2(s2); return true;
							}
							return false;
						}));
						return true;
					case 8: (x.ambientCube ?? (x.ambientCube = new List<Color>())).Add(readCol(s)); return true;
				}
				return false;
			});
		}

		static void writeMaterial(Stream s, MaterialDef x)
		{
			Pb.Long(s, 1, (long)x.materialType);
			Pb.Long(s, 2, x.flags);
			col(s, 3, x.diffuse);
			col(s, 4, x.specular);
			Pb.Double(s, 5, x.transparency);
			Pb.Double(s, 6, x.emission);
			Pb.Double(s, 7, x.glossness);
			Pb.Double(s, 8, x.bumpAmount);
			Pb.Double(s, 9, x.alphaTestValue);
			Pb.Long(s, 10, x.diffuseMap_index + 1);
			Pb.Long(s, 11, x.normalMap_index + 1);
			vec(s, 12, x.offset);
			vec(s, 13, x.scale);
			Pb.Double(s, 14, x.angle);
		}

		static MaterialDef readMaterial(byte[] buf)
		{
			// Both texture indices start at -1 so an omitted field reads back as no texture.
			return Pb.Read(buf, new MaterialDef { diffuseMap_index = -1, normalMap_index = -1 }, (x, f, s) =>
			{
				switch (f)
				{
					case 1: x.materialType = (MaterialDef.MaterialType)Pb.ReadInt(s); return true;
					case 2: x.flags = Pb.ReadInt(s); return true;
					case 3: x.diffuse = readCol(s); return true;
					case 4: x.specular = readCol(s); return true;
					case 5: x.transparency = readFloat(s); return true;
					case 6: x.emission = readFloat(s); return true;
					case 7: x.glossness = readFloat(s); return true;
					case 8: x.bumpAmount = readFloat(s); return true;
					case 9: x.alphaTestValue = readFloat(s); return true;
					case 10: x.diffuseMap_index = Pb.ReadInt(s) - 1; return true;
					case 11: x.normalMap_index = Pb.ReadInt(s) - 1; return true;
					case 12: x.offset = readVec2(s); return true;
					case 13: x.scale = readVec2(s); return true;
					case 14: x.angle = readFloat(s); return true;
				}
				return false;
			});
		}

		static void writeEnvironment(Stream s, EnvironmentDef x)
		{
			Pb.Long(s, 1, (long)x.type);
			Pb.Long(s, 2, x.latitude);
			Pb.Long(s, 3, x.month);
			Pb.Long(s, 4, x.day);
			Pb.Long(s, 5, x.hour);
			Pb.Long(s, 6, x.minutes);
			Pb.Long(s, 7, x.rotation);
			if (x.skyBoxTextures_index != null)
				foreach (var i in x.skyBoxTextures_index) Pb.Varint(s, 8, (ulong)(long)i);
			Pb.Long(s, 9, x.watermarkTexture_index + 1);
			Pb.Bool(s, 10, x.sketchMode);
			Pb.Bool(s, 11, x.sketchThickLine);
		}

		static EnvironmentDef readEnvironment(byte[] buf)
		{
			// The watermark starts at -1 to match an omitted field; the sky box list already
			// starts empty, the ?? below only covers a null.
			return Pb.Read(buf, new EnvironmentDef { watermarkTexture_index = -1 }, (x, f, s) =>
			{
				switch (f)
				{
					case 1: x.type = (EnvironmentDef.LightingType)Pb.ReadInt(s); return true;
					case 2: x.latitude = Pb.ReadInt(s); return true;
					case 3: x.month = Pb.ReadInt(s); return true;
					case 4: x.day = Pb.ReadInt(s); return true;
					case 5: x.hour = Pb.ReadInt(s); return true;
					case 6: x.minutes = Pb.ReadInt(s); return true;
					case 7: x.rotation = Pb.ReadInt(s); return true;
					case 8: (x.skyBoxTextures_index ?? (x.skyBoxTextures_index = new List<int>())).Add(Pb.ReadInt(s)); return true;
					case 9: x.watermarkTexture_index = Pb.ReadInt(s) - 1; return true;
					case 10: x.sketchMode = Pb.ReadBool(s); return true;
					case 11: x.sketchThickLine = Pb.ReadBool(s); return true;
				}
				return false;
			});
		}

		static void writeLevel(Stream s, LevelDef x)
		{
			Pb.Long(s, 1, x.id);
			Pb.String(s, 2, x.name);
			Pb.Double(s, 3, x.elevation);
		}

		static LevelDef readLevel(byte[] buf)
		{
			return Pb.Read(buf, new LevelDef(), (x, f, s) =>
			{
				switch (f)
				{
					case 1: x.id = Pb.ReadInt(s); return true;
					case 2: x.name = Pb.ReadString(s); return true;
					case 3: x.elevation = readFloat(s); return true;
				}
				return false;
			});
		}

		/// <summary>The fields from 15 on: objects, materials, environment, semantic types, levels.</summary>
		static void writeScene(Stream s, SceneDef d)
		{
			// Each object, material and level is its own message in a repeated field; the
			// environment is a single message.
			Pb.Messages(s, 15, d.objects, writeObject);
			Pb.Messages(s, 16, d.materials, writeMaterial);
			Pb.Message(s, 17, d.environment, writeEnvironment);
			Pb.Strings(s, 18, d.semanticTypes);
			Pb.Messages(s, 19, d.levels, writeLevel);
		}

		static bool readScene(SceneDef d, uint f, Stream s)
		{
			switch (f)
			{
				case 15: d.objects.Add(readObject(Pb.ReadBytes(s))); return true;
				case 16: d.materials.Add(readMaterial(Pb.ReadBytes(s))); return true;
				// A later field 17 replaces an earlier one; none keeps the default environment.
				case 17: d.environment = readEnvironment(Pb.ReadBytes(s)); return true;
				// The list is created on the first semantic type, so a scene without field 18
				// keeps semanticTypes null.
				case 18: (d.semanticTypes ?? (d.semanticTypes = new List<string>())).Add(Pb.ReadString(s)); return true;
				case 19: d.levels.Add(readLevel(Pb.ReadBytes(s))); return true;
			}
			return false;
		}
	}

	public partial class LodDef
	{
		/// <summary>The exist flags: normals 1, tangents 2, colours 4, uv1 8, uv2 16, lights 32 (the order StreamVIM reads them).</summary>
		public const int EXIST_NORMALS = 1, EXIST_TANGENTS = 2, EXIST_COLORS = 4, EXIST_UV1 = 8, EXIST_UV2 = 16, EXIST_LIGHTS = 32;

		internal static int ExistFlags(LodDef l)
		{
			// Each set bool adds its bit: normals and uv1 give 1 | 8 = 9.
			return (l.exist_normals ? EXIST_NORMALS : 0) | (l.exist_tangents ? EXIST_TANGENTS : 0) | (l.exist_colors ? EXIST_COLORS : 0)
				| (l.exist_uv1 ? EXIST_UV1 : 0) | (l.exist_uv2 ? EXIST_UV2 : 0) | (l.exist_lights ? EXIST_LIGHTS : 0);
		}

		internal static void SetExist(LodDef l)
		{
			// The reverse of ExistFlags: 9 sets exist_normals and exist_uv1 and clears the other
			// four.
			l.exist_normals = (l.exist & EXIST_NORMALS) != 0;
			l.exist_tangents = (l.exist & EXIST_TANGENTS) != 0;
			l.exist_colors = (l.exist & EXIST_COLORS) != 0;
			l.exist_uv1 = (l.exist & EXIST_UV1) != 0;
			l.exist_uv2 = (l.exist & EXIST_UV2) != 0;
			l.exist_lights = (l.exist & EXIST_LIGHTS) != 0;
		}
	}
}
