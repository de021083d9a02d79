using System;
using System.Collections.Generic;
using System.IO;
using vim;
using Bvh = SceneBuilder2.QuantizedBvh;

// Makes the demo project the viewer ships (example/Viewer/StreamingAssets/demo_project): a small building of two
// levels (slabs, walls, a room on each level) as a v4 project folder, written by the project's own code: 002 makes the
// project and its contents (the scene definition, its blob, props.db with the objects' properties); 001's QuantizedBvh
// builds the trees of objects and colliders; a home view point. Usage: DemoProject.exe <folder> (made anew, it gets the project file
// demo.vimproj and the project's folder demo beside it).
static class DemoProject
{
	const string SceneDefName = ".scene/viewer/scene";
	const string BlobName = ".scene/viewer/scene.bin";
	const string PropsName = ".scene/viewer/props.db";

	class Part
	{
		public string name, family, level, category;
		public int semantic, mesh;
		public UnityEngine.Vector3 center, size;
	}

	static readonly string[] semanticTypes = { "Floors", "Walls", "Rooms" };

	static readonly Part[] parts =
	{
		new Part { name = "Slab L1", category = "Floors", level = "Level 1", semantic = 0, mesh = 0, center = V(0, -0.1f, 0), size = V(10, 0.2f, 8) },
		new Part { name = "Wall North L1", category = "Walls", level = "Level 1", semantic = 1, mesh = 1, center = V(0, 1.4f, 3.9f), size = V(10, 2.8f, 0.2f) },
		new Part { name = "Wall South L1", category = "Walls", level = "Level 1", semantic = 1, mesh = 1, center = V(0, 1.4f, -3.9f), size = V(10, 2.8f, 0.2f) },
		new Part { name = "Office 101", family = "Rooms", category = "Rooms", level = "Level 1", semantic = 2, mesh = 2, center = V(0, 1.4f, 0), size = V(9.6f, 2.8f, 7.6f) },
		new Part { name = "Slab L2", category = "Floors", level = "Level 2", semantic = 0, mesh = 0, center = V(0, 2.9f, 0), size = V(10, 0.2f, 8) },
		new Part { name = "Wall North L2", category = "Walls", level = "Level 2", semantic = 1, mesh = 1, center = V(0, 4.4f, 3.9f), size = V(10, 2.8f, 0.2f) },
		new Part { name = "Meeting 201", family = "Rooms", category = "Rooms", level = "Level 2", semantic = 2, mesh = 2, center = V(0, 4.4f, 0), size = V(9.6f, 2.8f, 7.6f) },
	};

	static UnityEngine.Vector3 V(float x, float y, float z) { return new UnityEngine.Vector3(x, y, z); }

	static vim.Vector3 W(UnityEngine.Vector3 v) { return new vim.Vector3(v.x, v.y, v.z); }

	static readonly Matrix3x3 identity = new Matrix3x3 { m00 = 1, m11 = 1, m22 = 1 };

	static int Main(string[] args)
	{
		if (args.Length != 1)
		{
			Console.Error.WriteLine("usage: DemoProject.exe <folder>");
			return 2;
		}
		string folder = Path.GetFullPath(args[0]);
		if (Directory.Exists(folder))
			Directory.Delete(folder, true);
		string tmp = Path.Combine(Path.GetTempPath(), "demo-project-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(tmp);
		try
		{
			var def = new SceneDef();
			var blob = new MemoryStream();
			writeScene(def, blob);
			File.WriteAllBytes(Path.Combine(tmp, "scene.bin"), blob.ToArray());
			using (var s = File.Create(Path.Combine(tmp, "scene")))
				SceneDef.Serialize(s, def);
			writeProps(Path.Combine(tmp, "props.db"));

			Directory.CreateDirectory(folder);
			using (var p = vib.Project.OpenOrCreateFolderStorage(Path.Combine(folder, "demo" + vib.ProjectReference.Extension)))
			{
				p.initProjectV4("Demo building", true);
				p.Prj4_UpdateContent(BlobName, Path.Combine(tmp, "scene.bin"), vib.db.ContentType.VIEWER_SCENE);
				p.Prj4_UpdateContent(SceneDefName, Path.Combine(tmp, "scene"), vib.db.ContentType.VIEWER_SCENE_DEF);
				p.Prj4_UpdateContent(PropsName, Path.Combine(tmp, "props.db"), vib.db.ContentType.VIEWER_PROPERTIES);
				// the home view point (a saved view, as the view points panel lists them): in front of the building's west side, at eye height, looking east at it
				var camera = new CameraTransform { position = new vim.Vector3(-12, 1.7f, 0), forward = new vim.Vector3(1, 0, 0), up = new vim.Vector3(0, 1, 0) };
				p.Prj4_HomeViewPoint = p.Prj4_AddUserViewPoint(new List<string> { "Home" }, new SViewPoint { guid = "demo-home", name = "Home", camera = camera, viewType = SViewPoint.ViewType.snapshot });
			}
			Console.WriteLine("demo project written: " + folder);
			return 0;
		}
		finally
		{
			Directory.Delete(tmp, true);
		}
	}

	// a unit cube (centred on the origin): 24 vertices with their normals, 12 triangles
	static void cube(out UnityEngine.Vector3[] vertices, out UnityEngine.Vector3[] normals, out ushort[] indices)
	{
		var v = new List<UnityEngine.Vector3>();
		var n = new List<UnityEngine.Vector3>();
		var ind = new List<ushort>();
		UnityEngine.Vector3[] axes = { V(1, 0, 0), V(-1, 0, 0), V(0, 1, 0), V(0, -1, 0), V(0, 0, 1), V(0, 0, -1) };
		foreach (var normal in axes)
		{
			var u = Math.Abs(normal.y) > 0 ? V(1, 0, 0) : V(0, 1, 0);
			var w = UnityEngine.Vector3.Cross(normal, u);
			int first = v.Count;
			foreach (var c in new[] { -u - w, u - w, u + w, -u + w })
			{
				v.Add((normal + c) * 0.5f);
				n.Add(normal);
			}
			foreach (int k in new[] { 0, 1, 2, 0, 2, 3 })
				ind.Add((ushort)(first + k));
		}
		vertices = v.ToArray();
		normals = n.ToArray();
		indices = ind.ToArray();
	}

	static void writeVectors(BinaryWriter w, UnityEngine.Vector3[] vs)
	{
		foreach (var v in vs)
		{
			w.Write(v.x);
			w.Write(v.y);
			w.Write(v.z);
		}
	}

	static StorageDef span(long start, Stream blob)
	{
		return new StorageDef { blob_index = 0, offset = start, lenght = blob.Position - start };
	}

	static void writeScene(SceneDef def, MemoryStream blob)
	{
		var w = new BinaryWriter(blob);
		def.blobs.Add(new BlobDef { path = BlobName, format = BlobDef.Format.raw });
		def.semanticTypes = new List<string>(semanticTypes);
		def.levels.Add(new LevelDef { id = 1, name = "Level 1", elevation = 0 });
		def.levels.Add(new LevelDef { id = 2, name = "Level 2", elevation = 3 });
		def.environment = new EnvironmentDef { type = EnvironmentDef.LightingType.NONE, latitude = 50, month = 6, day = 21, hour = 12, rotation = 0, watermarkTexture_index = -1 };

		// materials: concrete, plaster, the rooms' glass
		def.materials.Add(new MaterialDef { diffuse = new Color { r = 0.6f, g = 0.6f, b = 0.6f, a = 1 }, scale = new Vector2 { x = 1, y = 1 } });
		def.materials.Add(new MaterialDef { diffuse = new Color { r = 0.9f, g = 0.85f, b = 0.75f, a = 1 }, scale = new Vector2 { x = 1, y = 1 } });
		def.materials.Add(new MaterialDef { diffuse = new Color { r = 0.3f, g = 0.5f, b = 0.9f, a = 0.3f }, transparency = 0.7f, scale = new Vector2 { x = 1, y = 1 } });

		// one cube LOD (vertices, normals, indices) and one cube collider (vertices, indices)
		UnityEngine.Vector3[] vertices, normals;
		ushort[] indices;
		cube(out vertices, out normals, out indices);
		long start = blob.Position;
		writeVectors(w, vertices);
		writeVectors(w, normals);
		foreach (var i in indices) w.Write(i);
		w.Flush();
		var lodSpan = span(start, blob);
		for (int m = 0; m < def.materials.Count; m++)
		{
			var lod = new LodDef { storage = lodSpan, verticesCount = vertices.Length, exist_normals = true, exist = LodDef.EXIST_NORMALS };
			lod.surfaces.Add(new SurfaceDef { indicesCount = indices.Length, material_index = m });
			var mesh = new MeshDef();
			mesh.lods.Add(lod);
			def.meshes.Add(mesh);
		}
		start = blob.Position;
		writeVectors(w, vertices);
		foreach (var i in indices) w.Write(i);
		w.Flush();
		var collider = new ColliderDef { storage = span(start, blob), verticesCount = vertices.Length };
		collider.surfaces.Add(new SurfaceDef { indicesCount = indices.Length, material_index = 0 });
		def.colliders.Add(collider);

		var bounds = new List<UnityEngine.Bounds>();
		for (int i = 0; i < parts.Length; i++)
		{
			var part = parts[i];
			def.objects.Add(new ObjectDef { mesh_index = part.mesh, position = W(part.center), rotation = identity, scale = W(part.size), objectType = part.semantic, semanticType = part.semantic });
			def.objectsCollider.Add(new ObjectColliderDef
			{
				name = part.name,
				family_name = part.family ?? string.Empty,
				authoring_tool_id = "demo-" + (i + 1),
				evvirel_id = i + 1,
				collider_index = 0,
				position = W(part.center),
				rotation = identity,
				scale = W(part.size),
				objectType = part.semantic,
				semanticType = part.semantic,
				DB_PropsId = propsId(part),
				obj_descriptor_index64 = i,
			});
			bounds.Add(new UnityEngine.Bounds(part.center, part.size));
		}
		start = blob.Position;
		writeTree(w, bounds);
		def.tree_objects = new TreeDef { storage = span(start, blob), format = TreeDef.Format.BVH };
		start = blob.Position;
		writeTree(w, bounds);
		def.tree_colliders = new TreeDef { storage = span(start, blob), format = TreeDef.Format.BVH };
	}

	// the quantized BVH of the boxes; leaf i is element i
	static void writeTree(BinaryWriter w, List<UnityEngine.Bounds> boxes)
	{
		var min = boxes[0].min;
		var max = boxes[0].max;
		foreach (var b in boxes)
		{
			min = UnityEngine.Vector3.Min(min, b.min);
			max = UnityEngine.Vector3.Max(max, b.max);
		}
		var tree = new Bvh();
		tree.useExNode = false;
		tree.setQuantizationValues(min, max);
		tree.quantizedLeafNodes = new Bvh.Node[boxes.Count];
		for (int i = 0; i < boxes.Count; i++)
		{
			var lo = boxes[i].min;
			var hi = boxes[i].max;
			tree.quantize(ref tree.quantizedLeafNodes[i].aabbMin, ref lo, false);
			tree.quantize(ref tree.quantizedLeafNodes[i].aabbMax, ref hi, true);
			tree.quantizedLeafNodes[i].m_escapeIndexOrTriangleIndex = i;
		}
		tree.buildInternal();
		tree.Serialize(w);
		w.Flush();
	}

	static long propsId(Part part)
	{
		return (long)Hash.Long("demo-props:" + part.name);
	}

	static readonly long buildingPropsId = (long)Hash.Long("demo-props:building");

	// props.db: each object's properties (name, category, level, area of a room), with the building's as their parent
	static void writeProps(string path)
	{
		using (var dbc = new SQLite.SQLiteConnection(path, true))
		{
			dbc.CreateTable<vib.db.StringsDictionary>();
			dbc.CreateTable<vib.db.PropertyKeysValues>();
			dbc.CreateTable<vib.db.ObjectPropertiesHierarchy>();
			dbc.CreateTable<vib.db.ObjectsInSceneHierarchy>();
			dbc.BeginTransaction();
			addProperty(dbc, buildingPropsId, "Project", "Building Name", "Demo building");
			addProperty(dbc, buildingPropsId, "Project", "Address", "1 Example Street");
			for (int i = 0; i < parts.Length; i++)
			{
				var part = parts[i];
				long id = propsId(part);
				addProperty(dbc, id, "Identity Data", "Name", part.name);
				addProperty(dbc, id, "Identity Data", "Category", part.category);
				addProperty(dbc, id, "Constraints", "Level", part.level);
				if (part.family == "Rooms")
					addProperty(dbc, id, "Dimensions", "Area", (part.size.x * part.size.z).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m2");
				dbc.Insert(new vib.db.ObjectPropertiesHierarchy { Id = id, ParentProperties = buildingPropsId });
				dbc.Insert(new vib.db.ObjectsInSceneHierarchy { EvvirelId = (long)Hash.Long(part.level), PropsId = id, SceneIndex = i });
			}
			dbc.Commit();
		}
	}

	static void addProperty(SQLite.SQLiteConnection dbc, long id, string group, string key, string value)
	{
		foreach (var s in new[] { group, key, value })
			dbc.InsertOrReplace(new vib.db.StringsDictionary { Id = Hash.Int(s), Value = s });
		dbc.Insert(new vib.db.PropertyKeysValues { Id = id, GroupKeyId = Hash.Int(group), KeyId = Hash.Int(key), ValueId = Hash.Int(value) });
	}
}
