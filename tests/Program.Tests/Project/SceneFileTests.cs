/*
 * Builds a small scene in memory: one object whose mesh has a level of detail, whose surface uses
 * a material, which uses a texture. The scene is written with Serializer into a stream, stored in
 * a new project's ZIP as tower.vim, and loaded back by the name tower. The checks show that the
 * loaded references point at the instances in the loaded lists, and that each raw byte array comes
 * back as Data.
 */
using System;
using System.IO;
using amazon.lib;
using vib.scene;
using Xunit;

namespace Program.Tests.Project
{
	using Scene = vib.scene.Scene;	// the viewer has a Scene of its own

	// A scene saved into the project file is loaded back by the project (BelbevikProject.LoadScene, Scene2).
	public class SceneFileTests : IDisposable
	{
		/// <summary>
		/// A new folder under the temp path for each test instance, named with a fresh Guid so runs
		/// do not share files; Dispose deletes it with everything in it.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "vib-tests-" + Guid.NewGuid().ToString("N"));

		public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

		[Fact]
		public void SavedSceneIsLoadedWithItsReferences()
		{
			Directory.CreateDirectory(dir);
			var scene = new Scene();
			var tex = new Texture { Id = 0, FileName = "brick.png", RawData = new byte[] { 9, 8, 7 } };
			var mat = new Material { Id = 0, name = "brick", DiffuseMap = tex };
			var mesh = new Mesh { Id = 0, RawData = new byte[] { 1, 2, 3, 4 } };
			var lod = new Lod();
			lod.Surfaces.Add(new Surface { Material = mat, indexCount = 6 });
			mesh.Lods.Add(lod);
			scene.Textures.Add(tex);
			scene.Materials.Add(mat);
			scene.Meshes.Add(mesh);
			scene.Objects.Add(new vib.scene.Object { Id = 0, name = "wall", Mesh = mesh });
			var ms = new MemoryStream();
			Serializer.Write(scene, ms, true);
			using (var p = BelbevikProject.Create(Path.Combine(dir, "a.vimproj")))
			{
				p.ReplaceFileInZIP("tower.vim", ms);
				var date = DateTime.MinValue;
				var loaded = p.LoadScene("tower", ref date, new BelbevikProgressArgs("load"));
				Assert.Equal("wall", loaded.Objects[0].name);
				// Assert.Same rather than Equal: the surface's material must be the very instance
				// in the loaded Materials list, not an equal copy.
				Assert.Same(loaded.Meshes[0], loaded.Objects[0].Mesh);
				Assert.Same(loaded.Materials[0], loaded.Meshes[0].Lods[0].Surfaces[0].Material);
				Assert.Equal(new byte[] { 1, 2, 3, 4 }, (byte[])loaded.Meshes[0].Data);
				Assert.Equal(new byte[] { 9, 8, 7 }, (byte[])loaded.Textures[0].Data);
				Assert.NotEqual(0UL, loaded.Meshes[0].Hash);
			}
		}
	}
}
