/*
 * Lets a reader of a scene's files hold UpdateMonitor while they are read or replaced, and ask
 * where a blob lies on disk so it can be read directly by offset. The base storage reports no such
 * file; FolderStorage gives the blob's own file in its folder.
 */
using System.IO;

namespace vim
{
	// What SceneBuilder2 asks of a scene's storage: a lock for reading its files while they may be replaced, and where a
	// blob lies on disk (to read it directly, by offset).
	public abstract partial class Storage
	{
		/// <summary>Held while the storage's files are read or replaced.</summary>
		public readonly object UpdateMonitor = new object();

		/// <summary>The file on disk that holds a blob, and where in it the blob starts; false when it is not a plain file.</summary>
		public virtual bool GetEntryFileInfo(string name, out string fileName, out long offset)
		{
			fileName = null;
			offset = 0;
			return false;
		}
	}

	public partial class FolderStorage
	{
		public override bool GetEntryFileInfo(string name, out string fileName, out long offset)
		{
			// Each blob is a whole file of its own, so it starts at offset 0; the result is true
			// only when that file exists.
			fileName = Path.Combine(folder, name);
			offset = 0;
			return File.Exists(fileName);
		}
	}
}
