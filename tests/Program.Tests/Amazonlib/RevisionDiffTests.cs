/*
 * The first test diffs two chunks rendered as lines, so only the changed field shows up on each
 * side. The second diffs two whole scenes whose lights share an Id but sit under different keys.
 * The third compares two revision tables category by category.
 */
using System.Collections.Generic;
using amazon.lib;
using vib.difference;
using Xunit;

namespace Program.Tests.Amazonlib
{
	// Comparing two revisions of a scene: a chunk's fields as lines (difference.Utils.chunk2string) and
	// the scene tables by category (Belbevik).
	public class RevisionDiffTests
	{
		[Fact]
		public void ChangedMaterialGivesItsChangedFieldsOnly()
		{
			var a = new vib.scene.Material { Id = 7, name = "brick", type = 1 };
			var b = new vib.scene.Material { Id = 7, name = "stone", type = 1 };

			Changes changes = Belbevik.GetChanges(amazon.lib.difference.Utils.chunk2string(a), amazon.lib.difference.Utils.chunk2string(b));

			Assert.Equal(new[] { "\"name\":\"brick\"" }, changes.deleted.ConvertAll(s => s.Trim()));
			Assert.Equal(new[] { "\"name\":\"stone\"" }, changes.inserted.ConvertAll(s => s.Trim()));
			var same = Belbevik.GetChanges(amazon.lib.difference.Utils.chunk2string(a), amazon.lib.difference.Utils.chunk2string(a));
			// Identical chunks give null lists, not empty ones.
			Assert.Null(same.deleted);
			Assert.Null(same.inserted);
		}

		[Fact]
		public void ChangedLightBetweenTwoScenesGivesItsChangedFields()
		{
			var sceneA = new amazon.lib.Scene2(null);
			var sceneB = new amazon.lib.Scene2(null);
			sceneA.chunksHashMap[1] = new vib.scene.Light { Id = 3, intensity = 1 };
			// The same light, Id 3, is keyed 1 in one scene and 2 in the other, yet a single
			// changed pair is expected, with the new intensity written as 2.0.
			sceneB.chunksHashMap[2] = new vib.scene.Light { Id = 3, intensity = 2 };

			Result res;
			var diff = amazon.lib.RevisionControl.ShowSceneDiff2(sceneA, sceneB, "scene", out res, new[] { "1", "2" });

			Assert.Equal(Result.Ok, res);
			Changes changes = Assert.Single(diff).Value;
			Assert.Equal(new[] { "\"intensity\":2.0" }, changes.inserted.ConvertAll(s => s.Trim()));
		}

		[Fact]
		public void TablesOfTwoRevisionsGiveTheChunksEachCategoryGained()
		{
			const string rev1 = "{\"Version\":1,\"Meshes\":[\"11\",\"12\"],\"Textures\":[\"5\"]}";
			const string rev2 = "{\"Version\":1,\"Meshes\":[\"12\",\"13\",\"14\"],\"Textures\":[\"5\"]}";

			IDictionary<string, Changes> map;
			Belbevik.GetChangedChunks(rev1, rev2, true, out map);

			// Meshes go from 11,12 to 12,13,14: the inserted ids come back as numbers 13 and 14,
			// while the deleted one stays the string "11".
			Assert.Equal(new ulong[] { 13, 14 }, Belbevik.GetInsertedChunks(map, "Meshes"));
			Assert.Equal(new[] { "11" }, map["Meshes"].deleted);
			// Unchanged Textures get no entry in the map, and Lights, found in neither table, give
			// null rather than an empty list.
			Assert.False(map.ContainsKey("Textures"));
			Assert.Null(Belbevik.GetInsertedChunks(map, "Lights"));
		}
	}
}
