/*
 * Groups name arrays for objects, meshes, materials, textures, lights, trees and light maps with a
 * version and an environment; only Environment can be set from outside.
 */
using vib.materials;
using vib.scene;

namespace amazon.lib
{
	public class VimTable
	{
		public int Version { get; private set; }
		public string[] Objects { get; private set; }
		public string[] Meshes { get; private set; }
		public string[] Materials { get; private set; }
		public string[] Textures { get; private set; }
		public string[] Lights { get; private set; }
		public string[] Trees { get; private set; }
		public Environment Environment { get; set; }
		public string[] LightMaps { get; private set; }
	}
}
