/*
 * Fills an item location with a project file's slash-separated relative name, its size and its
 * hash.
 */
using System.IO;
using amazon.lib;

namespace vib
{
	public static partial class Utils
	{
		// where a file of a project folder is: its name relative to the folder, its size and hash
		public static vim.ItemLocation LocalItemLocation(string relPath, string folder, string fullPath = null)
		{
			var loc = new vim.ItemLocation();
			UpdateItemLocation(loc, relPath, folder, fullPath);
			return loc;
		}

		public static void UpdateItemLocation(vim.ItemLocation loc, string relPath, string folder, string fullPath = null)
		{
			loc.file_name = relPath.Replace('\\', '/');
			// When fullPath is given, it is used in place of folder plus relPath.
			var path = fullPath ?? Path.Combine(folder, relPath);
			// A missing file gets size 0 and hash 0 instead of failing.
			if (!File.Exists(path))
			{
				loc.size = 0;
				loc.hash = 0;
				return;
			}
			loc.size = new FileInfo(path).Length;
			loc.hash = Hash.file(0, path, -1, null);
		}
	}
}
