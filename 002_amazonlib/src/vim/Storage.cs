/*
 * Opens a viewer scene's files from a folder or a zip archive and keeps its parsed SceneDef. Both
 * Open methods read the definition immediately, so a storage is never returned without one, and
 * Reload reads it again after its files were replaced, calling the update handlers before and
 * after. OpenEntry gives one file of the scene as a stream, or null when there is no such file.
 * Hash passes the scene file hashes through to amazon.lib.Hash.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace vim
{
	/// <summary>The files of a viewer scene (format 2) with its definition (sceneDef).</summary>
	public abstract partial class Storage : IDisposable
	{
		public SceneDef sceneDef;
		/// <summary>
		/// A multicast delegate; handlers are added and removed by delegate combination.
		/// </summary>
		Action<bool> updateHandlers;

		/// <summary>Told when the storage's content is being replaced (true) and when it is done (false).</summary>
		public void AddUpdateEventHandler(Action<bool> handler)
		{
			updateHandlers += handler;
		}

		public void RemoveUpdateEventHandler(Action<bool> handler)
		{
			updateHandlers -= handler;
		}

		/// <summary>Reads the scene's definition again (its files were replaced), telling the update handlers.</summary>
		public void Reload()
		{
			// Taken once, so the same handlers that were told true are told false even if the list
			// changes while reading.
			var h = updateHandlers;
			if (h != null) h(true);
			try
			{
				sceneDef = readDefinition();
			}
			finally
			{
				// In finally so handlers are told the update ended even if reading fails; sceneDef
				// then keeps its previous value.
				if (h != null) h(false);
			}
		}

		protected abstract SceneDef readDefinition();

		/// <summary>A file of the scene (null when there is none).</summary>
		public abstract Stream OpenEntry(string name);

		public virtual void Close()
		{
		}

		public void Dispose()
		{
			Close();
		}
	}

	/// <summary>A scene kept as files in a folder; the definition is one of them.</summary>
	public partial class FolderStorage : Storage
	{
		readonly string folder;
		readonly string definitionFileName;

		FolderStorage(string folder, string definitionFileName)
		{
			this.folder = folder;
			this.definitionFileName = definitionFileName;
		}

		/// <summary>Opens the scene of a folder by its definition file (FileNotFoundException when it is missing).</summary>
		public static FolderStorage Open(string folder, string definitionFileName)
		{
			var storage = new FolderStorage(folder, definitionFileName);
			// Reading here makes Open fail at once with FileNotFoundException when the definition
			// file is missing.
			storage.sceneDef = storage.readDefinition();
			return storage;
		}

		protected override SceneDef readDefinition()
		{
			using (var s = File.OpenRead(Path.Combine(folder, definitionFileName)))
				return SceneDef.Deserialize(s);
		}

		public override Stream OpenEntry(string name)
		{
			string path = Path.Combine(folder, name);
			// Returns null for a missing file instead of throwing.
			return File.Exists(path) ? File.OpenRead(path) : null;
		}
	}

	/// <summary>A scene kept in a zip archive (older projects); its definition is the entry "scene".</summary>
	public class ZipStorage : Storage
	{
		readonly ZipFile zip;

		ZipStorage(ZipFile zip)
		{
			this.zip = zip;
		}

		/// <summary>Opens the scene of an archive (null when it has no scene).</summary>
		public static ZipStorage Open(ZipFile zip)
		{
			// A null archive and one without a "scene" entry both give null, not an exception.
			if (zip == null)
				return null;
			var entry = zip.GetEntry("scene");
			if (entry == null)
				return null;
			var storage = new ZipStorage(zip);
			storage.sceneDef = storage.readDefinition();
			return storage;
		}

		protected override SceneDef readDefinition()
		{
			// Looks the entry up again each time, so Reload reads the current archive entry.
			using (var s = zip.GetInputStream(zip.GetEntry("scene")))
				return SceneDef.Deserialize(s);
		}

		public override Stream OpenEntry(string name)
		{
			var entry = zip.GetEntry(name);
			if (entry == null)
				return null;
			// entries are read by offset: a seekable copy
			var ms = new MemoryStream();
			using (var s = zip.GetInputStream(entry))
				s.CopyTo(ms);
			ms.Position = 0;
			return ms;
		}
	}

	/// <summary>The hashes the scene and property files use (those of amazon.lib.Hash).</summary>
	public static class Hash
	{
		public static ulong Long(string s)
		{
			return amazon.lib.Hash.Long(s);
		}

		public static uint Int(string s)
		{
			return amazon.lib.Hash.Int(s);
		}

		public static ulong file(string filePath)
		{
			return amazon.lib.Hash.file(0, filePath, -1);
		}
	}
}
