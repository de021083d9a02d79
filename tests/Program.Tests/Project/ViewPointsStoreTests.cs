/*
 * Stores view points as documents of a folder-storage project and reads them back after reopening.
 * The first test renames a view point through IsChanged and SaveChanges, then removes it through
 * RemoveBatch. The second test shows that a project never given a revision answers null for a new
 * view point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Program.Tests.Project
{
	// The view points' store: a view point the panel saves is a document part of the project's current revision, kept with its
	// name and what it shows; renamed, it is read back under the new name; removed, it is no longer listed.
	public class ViewPointsStoreTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "vib-tests-" + Guid.NewGuid().ToString("N"));

		public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

		/// <summary>
		/// Builds a snapshot view point with a fresh guid and a mono camera at (x, 1.7, 2). The x
		/// value identifies the shot when it is read back, 4 in the first test.
		/// </summary>
		static vim.SViewPoint Shot(string name, float x)
		{
			return new vim.SViewPoint
			{
				name = name, guid = Guid.NewGuid().ToString("N"), viewType = vim.SViewPoint.ViewType.snapshot, changedByUser = true,
				camera = new vim.CameraTransform { type = vim.CameraTransform.CameraType.mono, position = new vim.Vector3(x, 1.7f, 2f) },
			};
		}

		[Fact]
		public void ASavedViewPointIsListedRenamedAndRemoved()
		{
			Directory.CreateDirectory(dir);
			var path = Path.Combine(dir, "tower.vimproj");
			string guid;
			using (var p = vib.Project.OpenOrCreateFolderStorage(path))
			{
				p.initProjectV4("Tower", true);
				var vp = p.Prj4_AddUserViewPoint(new List<string> { "Lobby" }, Shot("Lobby", 4f));
				Assert.NotNull(vp);
				guid = vp.UUID;
				// A view point just added reports no unsaved change. Changing its name sets
				// IsChanged until SaveChanges succeeds.
				Assert.False(vp.IsChanged());

				vp.sViewPoint.name = "Entrance";
				Assert.True(vp.IsChanged());
				Assert.True(vp.SaveChanges());
				Assert.False(vp.IsChanged());
			}
			using (var p = vib.Project.Open(path, null, false, true))
			{
				var listed = p.Prj4_GetViewPoints();
				var vp = Assert.Single(listed);
				Assert.Equal(guid, vp.UUID);
				// The path, created as Lobby, reads back as the new name too.
				Assert.Equal(new[] { "Entrance" }, vp.path.ToArray());
				Assert.Equal("Entrance", vp.sViewPoint.name);
				Assert.Equal(4f, vp.sViewPoint.camera.position.x);

				vib.Project.IDocument removed = null;
				// RemoveBatch reports the removed documents to its callback; Single fails unless
				// exactly one came back, and Same shows it is the listed instance.
				p.RemoveBatch(new List<vib.Project.IDocument> { vp }, (info, items) => removed = items.Single());
				Assert.Same(vp, removed);
				Assert.Empty(p.Prj4_GetViewPoints());
			}
		}

		// A project with no revision yet has nowhere to keep a view point: the panel is told null (and shows its error).
		[Fact]
		public void AProjectWithNoRevisionKeepsNoViewPoint()
		{
			Directory.CreateDirectory(dir);
			// No initProjectV4 call, so this project has no revision to hold the view point.
			using (var p = vib.Project.OpenOrCreateFolderStorage(Path.Combine(dir, "empty.vimproj")))
				Assert.Null(p.Prj4_AddUserViewPoint(new List<string> { "Lobby" }, Shot("Lobby", 0f)));
		}
	}
}
