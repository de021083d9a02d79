using System;
using System.IO;
using amazon.lib;

namespace vib
{
	public static partial class Utils
	{
		// the user's capabilities, kept by the application (the viewer keeps them in its preferences)
		public delegate bool ReadUserCapsDelegate(ref vim.UserInfo.Capabilities caps);
		public static ReadUserCapsDelegate ReadUserCapsFunc;
		public static Action<vim.UserInfo.Capabilities> WriteUserCapsFunc;

		// copies a folder (with its sub-folders when copySubDirs); progress counts the files
		public static Result DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, ProgressAsyncInterface progress)
		{
			var dir = new DirectoryInfo(sourceDirName);
			if (!dir.Exists)
				return Result.NotFound;
			var files = dir.GetFiles("*", copySubDirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
			int done = 0;
			foreach (var f in files)
			{
				if (progress != null && progress.isCancelRequest())
					return Result.Canceled;
				var rel = f.FullName.Substring(dir.FullName.Length).TrimStart(Path.DirectorySeparatorChar, '/');
				var to = Path.Combine(destDirName, rel);
				EnsureDirectory(Path.GetDirectoryName(to));
				f.CopyTo(to, true);
				if (progress != null)
					progress.set(++done / (float)files.Length);
			}
			EnsureDirectory(destDirName);
			return Result.OK;
		}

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
			var path = fullPath ?? Path.Combine(folder, relPath);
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
