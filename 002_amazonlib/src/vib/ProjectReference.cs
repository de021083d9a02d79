/*
 * Identifies a project by its cloud bucket and project file path and derives its folder from the
 * path. Equality treats cloud references and local references differently.
 */
using System;
using System.IO;

namespace vib
{
	// Names a project: its cloud id (BucketName, null for a local project), the path of its project file
	// (<working folder>/<folder>.vimproj; the project's data lies in the folder of the same name beside it) and,
	// for a project kept in a shared location, that location.
	[Serializable]
	public class ProjectReference
	{
		public const string Extension = ".vimproj";

		public string BucketName { get; private set; }
		public string FilePath { get; set; }
		public string LocalStoragePath { get; set; }

		public ProjectReference(string filePath) : this(null, filePath, null) { }

		public ProjectReference(string bucketName, string filePath) : this(bucketName, filePath, null) { }

		public ProjectReference(string bucketName, string filePath, string localStoragePath)
		{
			// Empty strings are stored as null, so only null means no bucket or no local storage.
			BucketName = string.IsNullOrEmpty(bucketName) ? null : bucketName;
			FilePath = filePath;
			LocalStoragePath = string.IsNullOrEmpty(localStoragePath) ? null : localStoragePath;
		}

		public string FolderName { get { return GetFolderName(FilePath); } }

		// the folder that holds the project's data
		public string FolderPath
		{
			// E.g. C:\w\house.vimproj gives C:\w\house.
			get { return FilePath == null ? null : Path.Combine(Path.GetDirectoryName(FilePath), FolderName); }
		}

		public bool IsLocalStorage { get { return LocalStoragePath != null; } }

		// the local copy stays, as a local project
		public void DetachFromCloud() { BucketName = null; }

		public bool IsCloudProject() { return BucketName != null; }

		public static string GetFolderName(string filePath)
		{
			return filePath == null ? null : Path.GetFileNameWithoutExtension(filePath);
		}

		// the project file of a project folder in the working folder
		public static string MakeFilePath(string folderName)
		{
			// Built from the configured working folder, e.g. the folder house gives <working
			// folder>/house.vimproj.
			return Path.Combine(Utils.GlobalConfig.WorkingFolder, folderName + Extension);
		}

		public override bool Equals(object obj)
		{
			var other = obj as ProjectReference;
			if (other == null)
				return false;
			// If either side has a bucket, the two match only when the buckets are equal and the
			// folder names match ignoring case, wherever the files lie; LocalStoragePath never
			// counts.
			if (BucketName != null || other.BucketName != null)
				return string.Equals(BucketName, other.BucketName) && string.Equals(FolderName, other.FolderName, StringComparison.OrdinalIgnoreCase);
			// Local references compare full file paths ignoring case; a null path matches nothing.
			return FilePath != null && other.FilePath != null
				&& string.Equals(Path.GetFullPath(FilePath), Path.GetFullPath(other.FilePath), StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			// The hash uses the bucket and the lowercased folder name, which Equals always keeps
			// equal.
			return (BucketName ?? "").GetHashCode() ^ (FolderName ?? "").ToLowerInvariant().GetHashCode();
		}

		public override string ToString()
		{
			// E.g. a local reference prints as local:C:\w\house.vimproj.
			return string.Format("{0}:{1}{2}", BucketName ?? "local", FilePath, LocalStoragePath == null ? "" : " @" + LocalStoragePath);
		}
	}
}
