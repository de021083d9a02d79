/*
 * Holds a scene and reads and writes it as one binary file. Serializer.Write writes an
 * uncompressed header (magic, version, compress flag) and then a body, deflated when the flag is
 * set: the JSON description, the textures, the light maps and the meshes, in that order.
 * Parser.Parse reads the same sections in the same order and raises one event per item.
 * SceneBuilder subscribes to those events, adds each item to a Scene and links meshes and
 * materials by Id. Read joins these pieces, so any change to the section layout must be made in
 * both Write and Parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace vib.scene
{
	public class Scene
	{
		public Environment Environment = new Environment();
		public List<Object> Objects = new List<Object>();
		public List<Mesh> Meshes = new List<Mesh>();
		public List<Material> Materials = new List<Material>();
		public List<Texture> Textures = new List<Texture>();
		public List<Light> Lights = new List<Light>();
		public List<LightMapTexture> LightMaps = new List<LightMapTexture>();

		// the scene's texture of that file (null when there is none)
		public Texture getTexture(string fileName)
		{
			// Returns the first texture whose name matches exactly, comparing case as well.
			return Textures.Find(t => t.FileName == fileName);
		}
	}

	// Reads a scene file (as Serializer writes it) and tells what it finds to its listeners (a SceneBuilder);
	// Parse yields the part of the file read so far.
	public class Parser
	{
		public const string Magic = "VIBS";
		/// <summary>
		/// Files with a higher version are rejected; this or any lower version is read.
		/// </summary>
		public const int Version = 1;

		/// <summary>
		/// Null after a complete parse; otherwise the message of what stopped it.
		/// </summary>
		public string Error;
		public event Action<Environment> OnEnvironment;
		public event Action<Object> OnObject;
		public event Action<Material> OnMaterial;
		public event Action<Light> OnLight;
		public event Action<Texture> OnTexture;
		public event Action<LightMapTexture> OnLightMap;
		public event Action<Mesh> OnMesh;

		/// <summary>
		/// The shape of the JSON section, written by Serializer.Write and read here, so its field
		/// names are the JSON keys.
		/// </summary>
		internal sealed class Description
		{
			public Environment Environment;
			public List<Object> Objects;
			public List<Material> Materials;
			public List<Light> Lights;
		}

		/// <summary>
		/// An iterator: nothing is read, and Error is not reset, until the caller starts
		/// enumerating. Each section yields the fraction done so far.
		/// </summary>
		public IEnumerable<float> Parse(Stream stream)
		{
			Error = null;
			BinaryReader r;
			try
			{
				var head = new BinaryReader(stream, Encoding.UTF8, true);
				if (Encoding.ASCII.GetString(head.ReadBytes(4)) != Magic)
					throw new InvalidDataException("not a scene file");
				// Example: a file of version 2 stops here with Error set and yields nothing.
				if (head.ReadInt32() > Version)
					throw new InvalidDataException("scene file of a later version");
				// With the flag set, the rest of the stream is inflated; IsStreamOwner false
				// leaves the caller's stream open.
				r = head.ReadBoolean() ? new BinaryReader(new InflaterInputStream(stream) { IsStreamOwner = false }, Encoding.UTF8) : head;
			}
			catch (Exception e)
			{
				Error = e.Message;
				yield break;
			}
			// The sections in file order; this order must match Serializer.Write.
			var steps = new Func<bool>[] {
				() => { readDescription(r); return true; },
				() => { readTextures(r, false); return true; },
				() => { readTextures(r, true); return true; },
				() => { int n = r.ReadInt32(); for (int i = 0; i < n; i++) ParseMesh(r, i); return true; },
			};
			for (int i = 0; i < steps.Length; i++)
			{
				// A failure sets Error and ends the enumeration; listeners keep what earlier
				// events already gave them.
				try { steps[i](); }
				catch (Exception e)
				{
					Error = e.Message;
					yield break;
				}
				// With four steps this yields 0.25, 0.5, 0.75 and 1.
				yield return (i + 1f) / steps.Length;
			}
		}

		void readDescription(BinaryReader r)
		{
			// A length-prefixed string, as BinaryWriter.Write(string) writes it.
			var d = LitJson.JsonMapper.ToObject<Description>(r.ReadString());
			// Events go out as environment, materials, objects, then lights, and all come before
			// any mesh event.
			if (d.Environment != null && OnEnvironment != null)
				OnEnvironment(d.Environment);
			foreach (var m in d.Materials ?? new List<Material>())
				if (OnMaterial != null) OnMaterial(m);
			foreach (var o in d.Objects ?? new List<Object>())
				if (OnObject != null) OnObject(o);
			foreach (var l in d.Lights ?? new List<Light>())
				if (OnLight != null) OnLight(l);
		}

		void readTextures(BinaryReader r, bool lightMaps)
		{
			int n = r.ReadInt32();
			for (int i = 0; i < n; i++)
			{
				var t = lightMaps ? new LightMapTexture() : new Texture();
				t.Id = r.ReadInt32();
				t.FileName = r.ReadString();
				t.width = r.ReadInt32();
				t.height = r.ReadInt32();
				if (lightMaps)
					((LightMapTexture)t).Format = r.ReadInt32();
				// A length-prefixed byte block; at the end of the stream ReadBytes returns fewer
				// bytes instead of throwing.
				t.RawData = r.ReadBytes(r.ReadInt32());
				if (lightMaps) { if (OnLightMap != null) OnLightMap((LightMapTexture)t); }
				else if (OnTexture != null) OnTexture(t);
			}
		}

		// reads one mesh (id: its index, -1 to keep the one the data gives)
		public Mesh ParseMesh(BinaryReader r, int id)
		{
			// The stored id is always read to advance the stream, even when the index replaces it.
			var m = new Mesh { Id = r.ReadInt32() };
			if (id >= 0)
				m.Id = id;
			int lods = r.ReadInt32();
			for (int i = 0; i < lods; i++)
			{
				var lod = new Lod();
				int surfaces = r.ReadInt32();
				for (int j = 0; j < surfaces; j++)
					lod.Surfaces.Add(new Surface { Material = new Material { Id = r.ReadInt32() }, firstIndex = r.ReadInt32(), indexCount = r.ReadInt32() });
				m.Lods.Add(lod);
			}
			m.RawData = r.ReadBytes(r.ReadInt32());
			if (OnMesh != null)
				OnMesh(m);
			return m;
		}
	}

	public static class Serializer
	{
		// fills a scene from what its parser reads; references by id (an object's mesh, a surface's material)
		// are resolved when the mesh or material is there
		public class SceneBuilder
		{
			readonly Scene scene;
			/// <summary>
			/// The last mesh parsed.
			/// </summary>
			public Mesh GeometryCache;

			public SceneBuilder(Parser parser, Scene scene)
			{
				this.scene = scene;
				parser.OnEnvironment += e => scene.Environment = e;
				parser.OnMaterial += m => scene.Materials.Add(m);
				parser.OnObject += o => scene.Objects.Add(o);
				parser.OnLight += l => scene.Lights.Add(l);
				parser.OnTexture += t => scene.Textures.Add(t);
				parser.OnLightMap += t => scene.LightMaps.Add(t);
				parser.OnMesh += m => {
					foreach (var lod in m.Lods)
						foreach (var s in lod.Surfaces)
							if (s.Material != null && s.Material.Id >= 0 && s.Material.Id < scene.Materials.Count)
								s.Material = scene.Materials[s.Material.Id];
					GeometryCache = m;
					scene.Meshes.Add(m);
					// Objects already exist when meshes arrive, because the description section
					// comes first; each object with a matching mesh Id gets the parsed mesh.
					foreach (var o in scene.Objects)
						if (o.Mesh != null && o.Mesh.Id == m.Id)
							o.Mesh = m;
				};
			}
		}

		public static void Write(Scene scene, Stream stream, bool compress)
		{
			var head = new BinaryWriter(stream, Encoding.UTF8, true);
			head.Write(Encoding.ASCII.GetBytes(Parser.Magic));
			head.Write(Parser.Version);
			head.Write(compress);
			// Flushing sends the header to the stream before the deflater writes, so it stays
			// uncompressed and first.
			head.Flush();
			DeflaterOutputStream def = compress ? new DeflaterOutputStream(stream) { IsStreamOwner = false } : null;
			var w = compress ? new BinaryWriter(def, Encoding.UTF8, true) : head;
			// The description objects go into the body as one length-prefixed JSON string.
			w.Write(LitJson.JsonMapper.ToJson(new Parser.Description { Environment = scene.Environment, Objects = scene.Objects, Materials = scene.Materials, Lights = scene.Lights }));
			writeTextures(w, scene.Textures, false);
			// Converts the light maps to a list of textures so that one method writes both; the
			// flag adds Format.
			writeTextures(w, scene.LightMaps.ConvertAll(t => (Texture)t), true);
			w.Write(scene.Meshes.Count);
			foreach (var m in scene.Meshes)
				Write(m, w);
			w.Flush();
			// Finish writes the remaining compressed data and its end without closing the stream;
			// without it, the tail of the body would be missing.
			if (def != null)
				def.Finish();
		}

		static void writeTextures(BinaryWriter w, List<Texture> textures, bool lightMaps)
		{
			w.Write(textures.Count);
			foreach (var t in textures)
			{
				w.Write(t.Id);
				// A null file name is written empty, so it reads back as "" rather than null.
				w.Write(t.FileName ?? "");
				w.Write(t.width);
				w.Write(t.height);
				if (lightMaps)
					w.Write(((LightMapTexture)t).Format);
				// A chunk without data is written with length 0.
				var data = (byte[])t.Data ?? new byte[0];
				w.Write(data.Length);
				w.Write(data);
			}
		}

		public static void Write(Mesh mesh, BinaryWriter w)
		{
			w.Write(mesh.Id);
			w.Write(mesh.Lods.Count);
			foreach (var lod in mesh.Lods)
			{
				w.Write(lod.Surfaces.Count);
				foreach (var s in lod.Surfaces)
				{
					// -1 marks a surface without a material.
					w.Write(s.Material == null ? -1 : s.Material.Id);
					w.Write(s.firstIndex);
					w.Write(s.indexCount);
				}
			}
			var data = (byte[])mesh.Data ?? new byte[0];
			w.Write(data.Length);
			w.Write(data);
		}

		/// <summary>
		/// Reads the whole file into a new scene, throwing with the parser's message if the parse
		/// stops early.
		/// </summary>
		public static Scene Read(string path)
		{
			var scene = new Scene();
			var parser = new Parser();
			new SceneBuilder(parser, scene);
			using (var fs = File.OpenRead(path))
				foreach (var _ in parser.Parse(fs)) { }
			if (parser.Error != null)
				throw new InvalidDataException(parser.Error);
			return scene;
		}
	}
}

namespace vib.scene
{
	// the scene's environment: lighting and the sky box
	public class Environment
	{
		public description.Environment.LightingType Lighting;
		// the six sky box textures (indices in the scene's textures)
		public int[] SkyBoxTexturesId;
		public Vector3 sunDirection;
		public Vector3 ambient;
	}
}
