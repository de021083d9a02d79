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

		// copies a folder (with its sub-folders when copySubDirs) but the files skip tells by their relative paths; progress
		// counts the files
		public static Result DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, ProgressAsyncInterface progress = null, Func<string, bool> skip = null)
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
				if (skip != null && skip(rel))
					continue;
				var to = Path.Combine(destDirName, rel);
				EnsureDirectory(Path.GetDirectoryName(to));
				f.CopyTo(to, true);
				if (progress != null)
					progress.set(++done / (float)files.Length);
			}
			EnsureDirectory(destDirName);
			return Result.OK;
		}
	}
}
