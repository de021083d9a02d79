/*
 * Holds the memory-tracked building blocks for scene objects: materials with their textures,
 * meshes with their detail levels, per-object links between them, and a hash map with a recycled
 * entry pool. Each piece keeps a use counter that starts at -1 (not yet counted), moves to 0
 * through InitUseCounter, and then rises and falls with Use and UnUse. Loading runs in a fixed
 * order: PreCreate links definitions to shared resources, Load fills CPU-side buffers, and Update
 * builds the Unity objects. MemCheck calls and the strategy_cur_* counters on the builder let a
 * streaming strategy count each resource at most once per strategy tick.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

public sealed partial class SceneBuilder2
{
	/// <summary>
	/// Segment stored both as two end points and as center, unit direction and half-length. For
	/// example, p0 (0,0,0) and p1 (4,0,0) give Center (2,0,0), Direction (1,0,0) and Extent 2.
	/// </summary>
	public struct Segment3
	{
		public Vector3 P0;
		public Vector3 P1;
		public Vector3 Center;
		public Vector3 Direction;
		public float Extent;
		/// <summary>
		/// Direction is normalized only after Extent is taken from the full vector's length. For p0
		/// equal to p1, Extent is 0 and Unity's Normalize leaves a zero direction.
		/// </summary>
		public Segment3(Vector3 p0, Vector3 p1)
		{
			P0 = p0;
			P1 = p1;
			Center = 0.5f * (P0 + P1);
			Direction = P1 - P0;
			Extent = 0.5f * Direction.magnitude;
			Direction.Normalize();
		}
		/// <summary>
		/// Rebuilds P0 and P1 from the center form, so call it after changing Center, Direction or
		/// Extent, or the end points will no longer match.
		/// </summary>
		public void ComputeEndPoints()
		{
			P0 = Center - Extent * Direction;
			P1 = Center + Extent * Direction;
		}
		public Vector3 Line_Origin { get { return Center; } }
		public Vector3 Line_Direction { get { return Direction; } }
	}
	/// <summary>
	/// Shared per-material state: the definition, up to three texture slots (diffuse, normal,
	/// lightmap), the Unity material, and counters read by the streaming strategy.
	/// </summary>
	private class MaterialMem
	{
		public vim.MaterialDef def;
		public int objectType = -1;
		public List<MaterialMem> otherObjectTypes;
		public int useCounter = -1;
		public bool instanceCreated = false;
		private Material _instance;
		/// <summary>
		/// Setting a different value raises UnityMaterialDestroyed for the old material and
		/// UnityMaterialCreated for the new one. Assigning the same value does nothing, so no event
		/// fires twice.
		/// </summary>
		public Material instance
		{
			get
			{
				return _instance;
			}
			set
			{
				if (_instance == value)
				{
					return;
				}
				if (_instance != null && UnityMaterialDestroyed != null)
				{
					UnityMaterialDestroyed(_instance);
				}
				_instance = value;
				if (_instance != null && UnityMaterialCreated != null)
				{
					UnityMaterialCreated(_instance);
				}
			}
		}
		public TextureMem[] texturesMem;
		public int popularity = 0;
		public int strategy_tick = -1;
		public int change_tick = -1;
		private bool isWater = false;
		/// <summary>
		/// Water materials are kept. For the rest, the property is cleared first so the destroyed
		/// event fires before the Unity object is destroyed.
		/// </summary>
		public void delete()
		{
			if (isWater)
			{
				return;
			}
			if (instance != null)
			{
				Material tmp = instance;
				instance = null;
				GameObject.Destroy(tmp);
			}
		}
		/// <summary>
		/// Runs only once, while the counter is still -1. It also initializes every non-null
		/// texture slot, so texturesMem must already exist (see PreCreate).
		/// </summary>
		public void InitUseCounter()
		{
			if (useCounter == -1)
			{
				useCounter = 0;
				popularity++;
				for (int i = 0; i < texturesMem.Length; i++)
				{
					if (texturesMem[i] == null)
					{
						continue;
					}
					texturesMem[i].InitUseCounter();
				}
			}
		}
		/// <summary>
		/// Reports at most once per strategy tick. With bInc false the tick is not stamped, so the
		/// same tick can be checked again. The result is true when any texture still needs
		/// counting.
		/// </summary>
		public bool MemCheck(SceneBuilder2 SB, bool bInc)
		{
			if (strategy_tick != SB.strategy_cur_tick)
			{
				if (bInc)
				{
					strategy_tick = SB.strategy_cur_tick;
				}
				bool result = false;
				for (int i = 0; i < texturesMem.Length; i++)
				{
					if ((texturesMem[i] != null) && texturesMem[i].MemCheck(SB, bInc))
					{
						result = true;
					}
				}
				return result;
			}
			return false;
		}
		/// <summary>
		/// When the last user leaves, texture slots whose instances exist are detached from the
		/// material and instanceCreated is cleared, so the next Update takes the reattach branch.
		/// The texture counters are decremented on every call, not only at zero.
		/// </summary>
		public void UnUse()
		{
			lock (this)
			{
				useCounter--;
				if (useCounter == 0)
				{
					Material mat = instance;
					TextureMem t;
					t = texturesMem[0];
					if ((t != null) && t.instanceCreated)
					{
						mat.mainTexture = null;
					}
					t = texturesMem[1];
					if ((t != null) && t.instanceCreated)
					{
						mat.SetTexture("_BumpMap", null);
					}
					t = texturesMem[2];
					if ((t != null) && t.instanceCreated)
					{
						mat.SetTexture("_LightMap", null);
					}
					instanceCreated = false;
				}
			}
			for (int i = 0; i < texturesMem.Length; i++)
			{
				if (texturesMem[i] == null)
				{
					continue;
				}
				texturesMem[i].UnUse();
			}
		}
		/// <summary>
		/// Idempotent: it does nothing once texturesMem exists. Out-of-range texture indices are
		/// written back to the definition as -1, which later keeps Update from choosing the bumped
		/// shader. Slot 2 is not filled here.
		/// </summary>
		public void PreCreate()
		{
			if (texturesMem != null)
			{
				return;
			}
			texturesMem = new TextureMem[3];
			if (def.diffuseMap_index >= 0 && def.diffuseMap_index <= THIS.textures.Count - 1)
			{
				texturesMem[0] = THIS.textures[def.diffuseMap_index];
			}
			else
			{
				def.diffuseMap_index = -1;
			}
			if (def.normalMap_index >= 0 && def.normalMap_index <= THIS.textures.Count - 1)
			{
				texturesMem[1] = THIS.textures[def.normalMap_index];
			}
			else
			{
				def.normalMap_index = -1;
			}
		}
		/// <summary>
		/// A zero count means unused. Otherwise every non-null texture must also report Used.
		/// </summary>
		public bool Used()
		{
			if (useCounter == 0)
			{
				return false;
			}
			for (int i = 0; i < texturesMem.Length; i++)
			{
				TextureMem t = texturesMem[i];
				if (t == null)
				{
					continue;
				}
				if (!t.Used())
				{
					return false;
				}
			}
			return true;
		}
		public void Use()
		{
			lock (this)
			{
				useCounter++;
			}
			for (int i = 0; i < texturesMem.Length; i++)
			{
				TextureMem t = texturesMem[i];
				if (t == null)
				{
					continue;
				}
				t.Use();
			}
		}
		/// <summary>
		/// Stops at the first texture that fails to load, so later slots are not attempted.
		/// </summary>
		public bool Load(SceneBuilder2 SB)
		{
			for (int i = 0; i < texturesMem.Length; i++)
			{
				TextureMem t = texturesMem[i];
				if (t == null)
				{
					continue;
				}
				if (!t.Load(SB))
				{
					return false;
				}
			}
			return true;
		}
		public void UpdateTextures()
		{
			for (int i = 0; i < texturesMem.Length; i++)
			{
				TextureMem t = texturesMem[i];
				if (t == null)
				{
					continue;
				}
				t.Update();
			}
		}
		/// <summary>
		/// The first call builds the material. Later calls after UnUse only reattach textures.
		/// Either way, instanceCreated ends up true.
		/// </summary>
		public void Update(
			vim.LightMapDef lightMapDef,
			List<vim.Color> ambientCube,
			vim.LodDef lodDef
			)
		{
			for (int i = 0; i < texturesMem.Length; i++)
			{
				TextureMem t = texturesMem[i];
				if (t == null)
				{
					continue;
				}
				t.Update();
			}
			if (instance == null)
			{
				// Priority order is terrain, then flag bit 1 (water), then flag bit 2 (alpha
				// test), then a valid normal map (bumped specular), then plain specular. For
				// example, flags 3 on a non-terrain material selects Water because bit 1 is tested
				// first.
				vib.MaterialType materialType =
					(def.materialType == vim.MaterialDef.MaterialType.Terrain) ? vib.MaterialType.Terrain :
					((def.flags & 1) == 1) ? vib.MaterialType.Water :
					((def.flags & 2) == 2) ? vib.MaterialType.AlphaTest :
					(def.normalMap_index >= 0) ? vib.MaterialType.BumpedSpecular :
					vib.MaterialType.Specular;
				// Captured before the emission override, so a self-illuminated alpha-test material
				// still gets its main texture below.
				bool bAlphaTest = (materialType == vib.MaterialType.AlphaTest);
				if (def.emission > 1)
				{
					materialType = vib.MaterialType.SelfIluminated;
				}
				Material newMat = vib.MaterialBuilder.Instance.Build(materialType);
				newMat.setMaterialType(def.materialType);
				if (materialType != vib.MaterialType.Water)
				{
					// Alpha is derived from transparency. For example, transparency 0.25 gives
					// alpha 0.75.
					newMat.color = new Color(def.diffuse.r, def.diffuse.g, def.diffuse.b, 1f - def.transparency);
					newMat.SetColor("_SpecColor", def.specular.toUnity2());
					newMat.SetFloat("_Shininess", 0.8f);
					newMat.SetFloat("_Glossness", def.glossness);
					newMat.SetFloat("_Emission", def.emission);
					newMat.SetFloat("_Angle", def.angle);
					newMat.SetVector("_OffsetScale", new Vector4(def.offset.x, def.offset.y, def.scale.x, def.scale.y));
					TextureMem t;
					t = texturesMem[0];
					if ((t != null) && t.instanceCreated)
					{
						// The diffuse texture is bound when emission is below 1, or for alpha
						// test. With emission exactly 1 and no alpha test, the type stays
						// non-self-illuminated and no main texture is bound.
						if (def.emission < 1f)
						{
							newMat.mainTexture = t.instance;
						}
						else if (bAlphaTest)
						{
							newMat.mainTexture = t.instance;
						}
					}
					if (materialType == vib.MaterialType.BumpedSpecular)
					{
						t = texturesMem[1];
						// Bumped shading needs a normal-map slot, a lod definition and tangents.
						// Without any of these the material is switched to Specular. LoadAndCreate
						// passes a null lodDef, so it always takes the fallback.
						if ((t != null) && (lodDef != null) && (lodDef.exist_tangents))
						{
							if (t.instanceCreated)
							{
								newMat.SetTexture("_BumpMap", t.instance);
							}
							newMat.SetFloat("_BumpAmount", def.bumpAmount);
						}
						else
						{
							newMat = vib.MaterialBuilder.Instance.Change(newMat, vib.MaterialType.Specular);
							materialType = vib.MaterialType.Specular;
						}
					}
					if (materialType == vib.MaterialType.AlphaTest)
					{
						newMat.SetFloat("_Cutoff", def.alphaTestValue);
					}
					t = texturesMem[2];
					// The lightmapped variant is chosen when a lightmap texture and its definition
					// are both present, or when the lod carries per-vertex lights. Only the three
					// base shaders listed below have such variants.
					if (((t != null) && (lightMapDef != null)) || ((lodDef != null) && lodDef.exist_lights))
					{
						string shaderName = newMat.shader.name;
						if ((shaderName == "Daltalia/Bumped/Specular") || (shaderName == "Daltalia/Specular") || (shaderName == "Daltalia/Alphatest"))
						{
							string suffix = (shaderName == "Daltalia/Specular") ?
								"Specular" : (shaderName == "Daltalia/Alphatest") ?
								"Alphatest" : "Bumped/Specular";
							// The variant name combines THIS.lightingType with "mapped" and the
							// matching suffix. If Shader.Find returns null, the material keeps its
							// base shader and an error is logged.
							string newShaderName = string.Format("Daltalia/{0}mapped/{1}", THIS.lightingType, suffix);
							Shader newShader = Shader.Find(newShaderName);
							if (newShader == null)
							{
								DebugConsole.LogError("SceneBuilder: Can't find shader {0} for material {1}", newShaderName, newMat.name);
							}
							else
							{
								newMat.shader = newShader;
								if (((t != null) && (lightMapDef != null) && (t.instanceCreated)))
								{
									Texture2D tex = t.instance;
									newMat.SetTexture("_LightMap", tex);
									newMat.SetTextureOffset("_LightMap", lightMapDef.offset.toUnity2());
									newMat.SetTextureScale("_LightMap", lightMapDef.scale.toUnity2());
									// Packs the texel size and its reciprocal. For example, a
									// 512x256 lightmap gives (512, 256, 0.001953125, 0.00390625).
									Vector4 v = new Vector4(tex.width, tex.height, 1f / tex.width, 1f / tex.height);
									newMat.SetVector("_uv2Step", v);
								}
							}
						}
					}
					else if ((ambientCube != null) && (ambientCube.Count == 6))
					{
						string shaderName = newMat.shader.name;
						if ((shaderName == "Daltalia/Bumped/Specular") || (shaderName == "Daltalia/Specular"))
						{
							string prefix = string.Format("Daltalia/{0}ed/", THIS.lightingType);
							newMat.shader =
								(shaderName == "Daltalia/Specular") ?
								Shader.Find(prefix + "Specular") :
								Shader.Find(prefix + "Bumped/Specular");
							newMat.SetColor("_AmbientLeft", ambientCube[0].toUnity2());
							newMat.SetColor("_AmbientRight", ambientCube[1].toUnity2());
							newMat.SetColor("_AmbientTop", ambientCube[2].toUnity2());
							newMat.SetColor("_AmbientBottom", ambientCube[3].toUnity2());
							newMat.SetColor("_AmbientFront", ambientCube[4].toUnity2());
							newMat.SetColor("_AmbientBack", ambientCube[5].toUnity2());
						}
					}
				}
				else
				{
					// Water materials get no per-material parameters here, and the flag makes
					// delete keep them.
					isWater = true;
				}
				instance = newMat;
			}
			else if (!instanceCreated)
			{
				Material mat = instance;
				TextureMem t;
				t = texturesMem[0];
				if ((t != null) && (t.instanceCreated))
				{
					mat.mainTexture = t.instance;
				}
				t = texturesMem[1];
				if ((t != null) && (t.instanceCreated))
				{
					mat.SetTexture("_BumpMap", t.instance);
				}
				t = texturesMem[2];
				if ((t != null) && (t.instanceCreated) && (lightMapDef != null))
				{
					{
						Texture2D tex = t.instance;
						mat.SetTexture("_LightMap", tex);
						mat.SetTextureOffset("_LightMap", lightMapDef.offset.toUnity2());
						mat.SetTextureScale("_LightMap", lightMapDef.scale.toUnity2());
						Vector4 v = new Vector4(tex.width, tex.height, 1f / tex.width, 1f / tex.height);
						mat.SetVector("_uv2Step", v);
					}
				}
			}
			instanceCreated = true;
		}
		/// <summary>
		/// Runs the whole pipeline synchronously with no lightmap, ambient cube or lod definition.
		/// Load's result is not checked, so Update binds only the textures whose instances exist.
		/// </summary>
		public void LoadAndCreate()
		{
			PreCreate();
			Use();
			Load(THIS);
			Update(null, null, null);
			return;
		}
	}
	/// <summary>
	/// Shared mesh state: the definition, one Lod per detail level, and a mesh-wide use counter
	/// alongside the per-lod ones.
	/// </summary>
	private class MeshMem
	{
		public vim.MeshDef def;
		public Lod[] instance;
		public int popularity = 0;
		public int useCounter = -1;
		public MeshMem(vim.MeshDef def)
		{
			this.def = def;
		}
		public void InitUseCounter()
		{
			if (useCounter == -1)
			{
				useCounter = 0;
				popularity++;
			}
		}
		/// <summary>
		/// Decrements the mesh-wide counter, then the chosen lod's counter, which may free that
		/// lod's Unity mesh.
		/// </summary>
		public void UnUse(
			SceneBuilder2 SB,
			int lod
			)
		{
			lock (this)
			{
				useCounter--;
			}
			instance[lod].UnUse(SB);
			return;
		}
		/// <summary>
		/// Byte estimates for one lod. sys counts only the streams the lod actually has. driver
		/// counts every stream, plus 16-bit indices and a fixed 4096 bytes. For example, 100
		/// vertices with positions only and 300 indices give sys 1800 and driver 10696.
		/// </summary>
		public struct MemUsage
		{
			public int sys;
			public int driver;
			public int sysAndDriver;
			public MemUsage(vim.LodDef lod)
			{
				int vertices;
				driver = 0;
				sys = 0;
				vertices = lod.verticesCount;

				// mesh.vertices
				sys += vertices * 3 * 4;
				driver += vertices * 3 * 4;

				// mesh.normals
				if (lod.exist_normals)
				{
					sys += vertices * 3 * 4;
				}
				driver += vertices * 3 * 4;

				// mesh.tangents
				if (lod.exist_tangents)
				{
					sys += vertices * 4 * 4;
				}
				driver += vertices * 4 * 4;

				// mesh.uv1
				if (lod.exist_uv1)
				{
					sys += vertices * 2 * 4;
				}
				driver += vertices * 2 * 4;

				// mesh.uv2
				if (lod.exist_uv2)
				{
					sys += vertices * 2 * 4;
				}
				driver += vertices * 2 * 4;

				// mesh.colors
				if (lod.exist_colors)
				{
					sys += vertices * 1 * 4;
				}
				driver += vertices * 1 * 4;

				// mesh.colors32
				if (lod.exist_lights)
				{
					// Per-vertex lights add to sys only; no driver amount is added for them.
					sys += vertices * 1 * 4;
				}

				// mesh.indices;
				for (int i = 0; i < lod.surfaces.Count; i++)
				{
					sys += lod.surfaces[i].indicesCount * sizeof(short);
					driver += lod.surfaces[i].indicesCount * sizeof(short);
				}

				driver += 4 * 1024;

				sysAndDriver = sys + driver;
			}
		}
		/// <summary>
		/// CPU-side staging arrays for one lod, filled by Load and turned into a Unity mesh by
		/// Update.
		/// </summary>
		public class LodBuf
		{
			public Vector3[] vertices;
			public Color32[] colors;
			public Vector2[] uvs1;
			public Vector2[] uvs2;
			public Vector3[] normals;
			public Vector4[] tangents;
			public Color32[] lights;
			public int[][] surfaces;
			public int memBuf = 0;
			public bool loaded = false;
			public void Clear()
			{
				loaded = false;
				CycleBuf.FreeLodBuf(this);
				return;
			}
			public bool Create(vim.LodDef def)
			{
				return CycleBuf.AllocLodBuf(this, def);
			}
			/// <summary>
			/// memBuf is added to or removed from the builder's buffer total under
			/// strategy_lock_mem, because loading and strategy code may update the total
			/// concurrently.
			/// </summary>
			public void MemBufInc(SceneBuilder2 SB, bool bInc)
			{
				lock (SB.strategy_lock_mem)
				{
					SB.strategy_cur_mem_buf += (bInc ? +memBuf : -memBuf);
				}
				return;
			}
			public bool Load(
				SceneBuilder2 SB,
				vim.LodDef def
				)
			{
				// Computed once, with 0 as the "not yet sized" marker. Indices are counted at 4
				// bytes because they are held in int arrays. For example, 100 vertices with uv1
				// and normals and 300 indices give 1200+800+1200+1200 = 4400.
				if (memBuf == 0)
				{
					int vertices = def.verticesCount;
					memBuf = 12 * vertices;
					if (def.exist_colors)
					{
						memBuf += 4 * vertices;
					}
					if (def.exist_uv1)
					{
						memBuf += 8 * vertices;
					}
					if (def.exist_uv2)
					{
						memBuf += 8 * vertices;
					}
					if (def.exist_normals)
					{
						memBuf += 12 * vertices;
					}
					if (def.exist_tangents)
					{
						memBuf += 16 * vertices;
					}
					if (def.exist_lights)
					{
						memBuf += 4 * vertices;
					}
					for (int i = 0; i < def.surfaces.Count; i++)
					{
						vim.SurfaceDef srf = def.surfaces[i];
						memBuf += 4 * srf.indicesCount;
					}
				}
				// If allocation fails, false is returned before anything is added to the memory
				// totals.
				if (!Create(def))
				{
					return false;
				}
				MemBufInc(SB, true);
				try
				{
					// Reads happen under the storage's UpdateMonitor, so they never run at the
					// same time as other code that locks it.
					lock (SB.storage.UpdateMonitor)
					{
						string path;
						long blob_lenght;

						// When the blob is in the shared file, the arrays are pinned as a
						// LoadLodArgs and filled by SceneBuilder_LoadLod. The returned blob_lenght
						// is used as a base to which the lod offset is added.
						if (SB.getSharedFile(SB, def.storage.blob_index, (int)def.storage.lenght, out path, out blob_lenght))
						{
							LoadLodArgs args = new LoadLodArgs();
							args.buf = SB.sharedLoadBuf;
							args.vertices = vertices;
							args.colors = colors;
							args.uvs1 = uvs1;
							args.uvs2 = uvs2;
							args.normals = normals;
							args.tangents = tangents;
							args.lights = lights;
							args.surfaces = surfaces;
							GCHandle handle = GCHandle.Alloc(args, GCHandleType.Pinned);
							bool loadedLod = SceneBuilder_LoadLod(SB.sharedFileStream.Handle, blob_lenght + def.storage.offset, (int)def.storage.lenght, handle.AddrOfPinnedObject());
							handle.Free();
							if (!loadedLod)
							{
								throw new Exception(string.Format("Error reading lod from file {0}", path));
							}
						}
						else
						{
							// The fallback reads the blob in this stored order: positions, 3-byte
							// colors (alpha forced to 255), uv1, uv2, normals, tangents, 16-bit
							// indices per surface, then 4-byte lights.
							using (Stream blobStream = SB.storage.OpenEntry(SB.getBlobPath(def.storage.blob_index)))
							{
								BinaryReader blobReader = new BinaryReader(blobStream);
								blobStream.Position = def.storage.offset;

								int vertices_count = def.verticesCount;
								for (int i = 0; i < vertices_count; i++)
								{
									vertices[i] = new Vector3(blobReader.ReadSingle(), blobReader.ReadSingle(), blobReader.ReadSingle());
								}
								if (def.exist_colors)
								{
									for (int i = 0; i < vertices_count; i++)
									{
										colors[i] = new Color32(blobReader.ReadByte(), blobReader.ReadByte(), blobReader.ReadByte(), 255);
									}
								}
								if (def.exist_uv1)
								{
									for (int i = 0; i < vertices_count; i++)
									{
										uvs1[i] = new Vector2(blobReader.ReadSingle(), blobReader.ReadSingle());
									}
								}
								if (def.exist_uv2)
								{
									for (int i = 0; i < vertices_count; i++)
									{
										uvs2[i] = new Vector2(blobReader.ReadSingle(), blobReader.ReadSingle());
									}
								}
								if (def.exist_normals)
								{
									for (int i = 0; i < vertices_count; i++)
									{
										normals[i] = new Vector3(blobReader.ReadSingle(), blobReader.ReadSingle(), blobReader.ReadSingle());
									}
								}
								if (def.exist_tangents)
								{
									for (int i = 0; i < vertices_count; i++)
									{
										tangents[i] = new Vector4(blobReader.ReadSingle(), blobReader.ReadSingle(), blobReader.ReadSingle(), blobReader.ReadSingle());
									}
								}
								for (int i = 0; i < surfaces.Length; i++)
								{
									vim.SurfaceDef srf = def.surfaces[i];
									int count = srf.indicesCount;
									int[] triangles = surfaces[i];
									for (int j = 0; j < count; j++)
									{
										triangles[j] = blobReader.ReadUInt16();
									}
									surfaces[i] = triangles;
								}
								if (def.exist_lights)
								{
									for (int i = 0; i < vertices_count; i++)
									{
										lights[i] = new Color32(blobReader.ReadByte(), blobReader.ReadByte(), blobReader.ReadByte(), blobReader.ReadByte());
									}
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					// Read errors are caught and logged on the Unity thread through
					// UnityDispatcher. The buffer is still marked loaded and true is returned.
					UnityDispatcher.BeginInvoke(new System.Action(() =>
					{
						DebugConsole.LogError("SceneBuilder thread: {0}", e.ToString());
					}));
				}
				loaded = true;
				return true;
			}
			/// <summary>
			/// Reuses the given mesh or creates one, and applies only the streams that exist.
			/// Per-vertex lights go to colors32. One submesh is created per surface.
			/// </summary>
			public Mesh Update(Mesh mesh, int sysMem)
			{
				if (mesh == null)
				{
					mesh = new Mesh();
				}
				mesh.vertices = vertices;
				if (normals != null)
				{
					mesh.normals = normals;
				}
				if (tangents != null)
				{
					mesh.tangents = tangents;
				}
				if (uvs1 != null)
				{
					mesh.uv = uvs1;
				}
				if (uvs2 != null)
				{
					mesh.uv2 = uvs2;
				}
				if (lights != null)
				{
					mesh.colors32 = lights;
				}
				mesh.subMeshCount = surfaces.Length;
				for (int i = 0; i < surfaces.Length; i++)
				{
					int[] indices = surfaces[i];
					mesh.SetTriangles(indices, i);
				}
				// With sysMem zero, UploadMeshData(true) releases Unity's CPU copy and makes the
				// mesh no longer readable.
				if (sysMem == 0)
				{
					mesh.UploadMeshData(true);
				}
				return mesh;
			}
		}
		/// <summary>
		/// One detail level: its definition, estimated memory, staging buffer, Unity mesh,
		/// materials and use counter.
		/// </summary>
		public class Lod
		{
			public vim.LodDef def;
			public MemUsage memUsage;
			public LodBuf lodBuf;
			public Lod(vim.LodDef def)
			{
				this.def = def;
				this.memUsage = new MemUsage(def);
				this.lodBuf = new LodBuf();
			}
			public bool meshCreated = false;
			private Mesh _mesh;
			public Mesh mesh
			{
				get
				{
					return _mesh;
				}
				// Replacing a mesh raises UnityMeshDestroyed and destroys the old one.
				// DestroyImmediate is used in the editor because Destroy cannot be used in edit
				// mode. meshCreated mirrors whether a mesh is set.
				set
				{
					if (_mesh == value)
					{
						return;
					}
					if (_mesh != null)
					{
						if (UnityMeshDestroyed != null)
						{
							UnityMeshDestroyed(_mesh);
						}
						if (UnityEngine.Application.isEditor)
						{
							UnityEngine.Object.DestroyImmediate(_mesh, true);
						}
						else
						{
							UnityEngine.Object.Destroy(_mesh);
						}
					}
					_mesh = value;
					meshCreated = (_mesh != null);
					if (meshCreated && (UnityMeshCreated != null))
					{
						UnityMeshCreated(_mesh);
					}
				}
			}
			public MaterialMem[] materialsMem;
			public int useCounter = 0;
			public int strategy_tick = -1;
			/// <summary>
			/// With bInc true, the lod's sysAndDriver is added to the tick's checked total only
			/// once per strategy tick. It returns true while the lod has not been counted in the
			/// current tick.
			/// </summary>
			public bool MemCheck(SceneBuilder2 SB, bool bInc)
			{
				if (strategy_tick != SB.strategy_cur_tick)
				{
					if (bInc)
					{
						strategy_tick = SB.strategy_cur_tick;
						SB.strategy_cur_check_mem += memUsage.sysAndDriver;
					}
					return true;
				}
				return false;
			}
			/// <summary>
			/// Moves the lod's sysAndDriver into or out of both the mesh total and the overall
			/// total, under the shared memory lock.
			/// </summary>
			private void MemInc(SceneBuilder2 SB, bool bInc)
			{
				lock (SB.strategy_lock_mem)
				{
					long delta = bInc ? +memUsage.sysAndDriver : -memUsage.sysAndDriver;
					SB.strategy_cur_mem_meshes += delta;
					SB.strategy_cur_mem += delta;
				}
				return;
			}
			/// <summary>
			/// The mesh is released right away only under the StreamFrustum or StreamArea
			/// strategies. Otherwise it stays until RemoveUnUsed is called.
			/// </summary>
			public void UnUse(SceneBuilder2 SB)
			{
				lock (this)
				{
					useCounter--;
					if ((SB.strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) != 0)
					{
						RemoveUnUsed();
					}
				}
			}
			/// <summary>
			/// Drops the mesh and subtracts its memory only when no users remain and a mesh exists,
			/// so calling it again is harmless.
			/// </summary>
			public void RemoveUnUsed()
			{
				lock (this)
				{
					if ((useCounter == 0) && meshCreated)
					{
						mesh = null;
						MemInc(THIS, false);
					}
				}
			}
			/// <summary>
			/// Links each surface to its shared material and prepares that material. Any
			/// out-of-range material index fails the whole lod.
			/// </summary>
			public bool PreCreate()
			{
				materialsMem = new MaterialMem[def.surfaces.Count];
				for (int i = 0; i < materialsMem.Length; i++)
				{
					int mat_index = def.surfaces[i].material_index;
					if (mat_index >= 0 && mat_index <= THIS.materials.Count - 1)
					{
						MaterialMem mat = THIS.materials[mat_index];
						materialsMem[i] = mat;
						mat.PreCreate();
					}
					else
					{
						return false;
					}
				}
				return true;
			}
			public bool Used()
			{
				return (useCounter > 0);
			}
			public void Use()
			{
				lock (this)
				{
					useCounter++;
				}
			}
			/// <summary>
			/// Loads only when there is neither a mesh nor a loaded buffer. The lod's memory is
			/// counted from here until RemoveUnUsed, while the buffer's memBuf stays counted until
			/// Update.
			/// </summary>
			public bool Load(SceneBuilder2 SB)
			{
				if (!meshCreated && !lodBuf.loaded)
				{
					if (!lodBuf.Load(SB, def))
					{
						return false;
					}
					MemInc(SB, true);
				}
				return true;
			}
			/// <summary>
			/// Returns false if a mesh already exists or nothing is loaded. Otherwise it builds the
			/// mesh, frees the staging buffer and removes its memBuf from the totals.
			/// </summary>
			public bool Update()
			{
				if (meshCreated || (!lodBuf.loaded))
				{
					return false;
				}
				mesh = lodBuf.Update(mesh, memUsage.sys);
				lodBuf.Clear();
				lodBuf.MemBufInc(THIS, false);
				return true;
			}
		}
		public void Use(
			int lod
			)
		{
			lock (this)
			{
				useCounter++;
			}
			instance[lod].Use();
			return;
		}
		public bool Used(
			int lod
			)
		{
			if (useCounter == 0)
			{
				return false;
			}
			if (instance[lod].Used())
			{
				return true;
			}
			return false;
		}
		public bool Load(
			SceneBuilder2 SB,
			int lod
			)
		{
			return instance[lod].Load(SB);
		}
		public bool Update(
			int lod
			)
		{
			return instance[lod].Update();
		}
		/// <summary>
		/// Idempotent once instance exists. Meshes whose first lod exceeds 65000 vertices are
		/// rejected with a warning. A failure in any lod resets instance to null, so the next call
		/// starts over.
		/// </summary>
		public bool PreCreate()
		{
			if (instance != null)
			{
				return true;
			}
			if (def.lods[0].verticesCount > 65000)
			{
				Debug.LogWarning("Big mesh object found, vertices: " + def.lods[0].verticesCount);
				return false;
			}
			instance = new Lod[def.lods.Count];
			for (int i = 0; i < instance.Length; i++)
			{
				instance[i] = new Lod(def.lods[i]);
				if (!instance[i].PreCreate())
				{
					instance = null;
					return false;
				}
			}
			{
				// Writes a square threshold into each lod definition, with the base halving each
				// level: 0.0625, 0.015625, 0.00390625, and so on.
				float P = 0.25f;
				for (int i = 0; i < instance.Length; i++)
				{
					def.lods[i].square = P * P;
					P *= 0.5f;
				}
			}
			return true;
		}
		/// <summary>
		/// Builds from the last lod down to lod 0. Each lod is marked used before loading, and its
		/// mesh is built only when its load succeeds.
		/// </summary>
		public void LoadAndCreate()
		{
			if (instance != null)
			{
				return;
			}
			if (!PreCreate())
			{
				return;
			}
			for (int i = instance.Length - 1; i >= 0; i--)
			{
				Use(i);
				if (Load(THIS, i))
				{
					Update(i);
				}
			}
		}
	}
	private partial class ObjectMem : ObjectBaseMem
	{
		public vim.ObjectDef def;
		public GameObject instance;
		public MaterialMem[][] materialsMem;
		public Material[][] materials;
		public MeshMem meshMem;
		public bool requestCompleteLoaded = true;
		public int requestLod = -1;
		public int _requestLod = -1;
		public bool bWater = false;
		/// <summary>
		/// Objects without a mesh are skipped. Otherwise the mesh and every material of every lod
		/// are initialized.
		/// </summary>
		public override void InitUseCounter()
		{
			if (meshMem == null)
			{
				return;
			}
			meshMem.InitUseCounter();
			for (int i = 0; i < materialsMem.Length; i++)
			{
				for (int j = 0; j < materialsMem[i].Length; j++)
				{
					materialsMem[i][j].InitUseCounter();
				}
			}
		}
		/// <summary>
		/// Checks only the lod in _requestLod. A negative value means nothing is requested and
		/// gives false. The result is true if the mesh or any material of that lod still needs
		/// counting this tick.
		/// </summary>
		public bool MemCheck(SceneBuilder2 SB, bool bInc)
		{
			int lod = _requestLod;
			if (lod >= 0)
			{
				bool result = meshMem.instance[lod].MemCheck(SB, bInc);
				MaterialMem[] materialMems = materialsMem[lod];
				for (int j = 0; j < materialMems.Length; j++)
				{
					if (materialMems[j].MemCheck(SB, bInc))
					{
						result = true;
					}
				}
				return result;
			}
			return false;
		}
	}
	internal partial class HashMapExt : System.ICloneable
	{
		/// <summary>
		/// Shallow-copies the map, then gives the copy its own sentinels, a new table and
		/// deep-copied bucket chains. Every copied entry is pushed right after the new head, so the
		/// copy's linked order follows the reverse of the table scan. Any failure is rethrown as
		/// ApplicationException.
		/// </summary>
		public object Clone()
		{
			try
			{
				HashMapExt copy = (HashMapExt)base.MemberwiseClone();
				copy.head = new Entry(-1, null, null, null);
				copy.tail = new Entry(0, null, null, null);
				copy.head.lNext = copy.tail;
				copy.tail.lPrev = copy.head;
				copy.table = new Entry[table.Length];
				int i = table.Length;
				while (i-- > 0)
				{
					Entry e = copy.table[i] = table[i] != null ? (Entry)table[i].Clone() : null;
					for (; e != null; e = e.next)
					{
						e.lPrev = copy.head;
						e.lNext = copy.head.lNext;
						e.lNext.lPrev = e;
						copy.head.lNext = e;
					}
				}
				// The copy starts with its own modification count at zero.
				copy.modCount = 0;
				return copy;
			}
			catch
			{
				throw new System.ApplicationException();
			}
		}
		public interface IEntry
		{
			object getKey();
			object getValue();
			object setValue(object value);
			bool Equals(object o);
			int GetHashCode();
		}
		/// <summary>
		/// Each entry belongs to a bucket chain through next and to a doubly linked list through
		/// lNext and lPrev. After freeEntry, next instead links the free list.
		/// </summary>
		private class Entry : System.ICloneable, IEntry
		{
			public int hash;
			public object key;
			public object value;
			public Entry next;
			public Entry lNext;
			public Entry lPrev;
			public Entry(int hash, object key, object value, Entry next)
			{
				this.hash = hash;
				this.key = key;
				this.value = value;
				this.next = next;
			}
			public object Clone()
			{
				// Copies the rest of the chain recursively, so the recursion depth equals the
				// chain length. The list links are left for Clone to rebuild.
				return new Entry(hash, key, value, next == null ? null : (Entry)next.Clone());
			}
			public virtual object getKey()
			{
				return key;
			}
			public virtual object getValue()
			{
				return value;
			}
			public virtual object setValue(object value)
			{
				object oldValue = this.value;
				this.value = value;
				return oldValue;
			}
			public override bool Equals(System.Object o)
			{
				// Entries match on equal key and equal value, with nulls matching only nulls.
				if ((object)(o as IEntry) == null)
				{
					return false;
				}
				IEntry e = (IEntry)o;
				return (key == null ? e.getKey() == null : key.Equals(e.getKey())) &&
					   (value == null ? e.getValue() == null : value.Equals(e.getValue()));
			}
			public override int GetHashCode()
			{
				// Combines the stored hash with the value's hash, or with 0 for a null value.
				return hash ^ (value == null ? 0 : value.GetHashCode());
			}
			public override string ToString()
			{
				return key.ToString() + "=" + value.ToString();
			}
		}
		/// <summary>
		/// Takes the head of the free list when one exists, so a freed entry is reused before a new
		/// one is allocated.
		/// </summary>
		private Entry allocEntry(int hash, object key, object value, Entry next)
		{
			if (freeEntryList == null)
			{
				return new Entry(hash, key, value, next);
			}
			Entry res = freeEntryList;
			freeEntryList = freeEntryList.next;
			res.hash = hash;
			res.key = key;
			res.value = value;
			res.next = next;
			return res;
		}
		/// <summary>
		/// Clears key and value, pushes the entry onto the free list, and unlinks it from the list
		/// between head and tail. The entry must still be linked there. Because next is
		/// overwritten, the entry must already be removed from its bucket chain.
		/// </summary>
		private void freeEntry(Entry entry)
		{
			entry.key = null;
			entry.value = null;
			entry.next = freeEntryList;
			freeEntryList = entry;
			entry.lPrev.lNext = entry.lNext;
			entry.lNext.lPrev = entry.lPrev;
			entry.lPrev = null;
			entry.lNext = null;
		}
		/// <summary>
		/// Drops the pooled entries, so later allocations create new ones.
		/// </summary>
		public virtual void freeCachedMem()
		{
			freeEntryList = null;
		}
		public virtual int capacity()
		{
			return table.Length;
		}
		public virtual float loadFactor()
		{
			return _loadFactor;
		}
	}
}
