/*
 * Open tries the cloud project class first and keeps its result when that result has a bucket
 * name; otherwise it is disposed and the same path is opened again as a LocalProject with its own
 * folder storage and local revision parameters. Create and the folder-storage openers take the
 * other order through localOrCloud: local first unless a bucket is given. A local project whose
 * storage fails to open is disposed and gives null.
 */
using System.IO;

namespace vib
{
	// Opening and creating projects: a cloud project is an amazon.lib.BelbevikProject (the project with its cloud
	// side); one with no bucket is a local project (RevisionControl.OpenProjectByPath: "returns vib.Project if the
	// project has no bucket, otherwise a BelbevikProject", whose IsLocal is false).
	public abstract partial class Project
	{
		sealed class LocalProject : Project
		{
			public LocalProject(string path) : base(path) { }
		}

		public static Project Open(string pathOrName, string bucketName = null, bool readOnly = false, bool throwEx = false)
		{
			// A null cloud result comes back at once, without a local attempt.
			var p = amazon.lib.BelbevikProject.Open(pathOrName, bucketName, readOnly, throwEx);
			if (p == null || !string.IsNullOrEmpty(p.Params.bucketName))
				return p;
			p.Dispose();
			var local = new LocalProject(pathOrName);
			// Read-only opens ask for read access only; when storage does not open, the project is
			// disposed and null returned.
			local.OpenStorage(local.ProjectPath, readOnly ? FileAccess.Read : FileAccess.ReadWrite, throwEx);
			if (!local.IsOpened)
			{
				local.Dispose();
				return null;
			}
			local.Prj4_getRevisionParamsLocal(bucketName);
			return local;
		}

		// doLoad: for work (written to), else for a look (read only); autoClose: its files are closed once its
		// parameters are read
		public static Project Open(string pathOrName, string bucketName, bool doLoad, bool autoClose, bool throwEx = false)
		{
			// doLoad false means read-only; autoClose closes only a project that did open.
			var p = Open(pathOrName, bucketName, !doLoad, throwEx);
			if (p != null && autoClose)
				p.CloseStorage();
			return p;
		}

		public static Project Open(ProjectReference reference, string bucketName = null, bool readOnly = false, bool throwEx = false)
		{
			// A bucket given here wins over the reference's own.
			return Open(reference.FilePath, bucketName ?? reference.BucketName, readOnly, throwEx);
		}

		public static Project Create(string pathOrName, string bucketName = null, FileAccess access = FileAccess.ReadWrite)
		{
			return localOrCloud(pathOrName, bucketName, p => p.OpenFromFile(bucketName, access), () => amazon.lib.BelbevikProject.Create(pathOrName, bucketName, access));
		}

		public static Project OpenOrCreateFolderStorage(string pathOrName, string bucketName = null)
		{
			return localOrCloud(pathOrName, bucketName, p => p.openOrCreateFolderStorage(bucketName), () => amazon.lib.BelbevikProject.OpenOrCreateFolderStorage(pathOrName, bucketName));
		}

		public static Project OpenFolderStorage(string pathOrName, string bucketName = null)
		{
			return localOrCloud(pathOrName, bucketName, p => p.openFolderStorage(bucketName), () => amazon.lib.BelbevikProject.OpenFolderStorage(pathOrName, bucketName));
		}

		// made, opened or created as a local project, kept so when it has no bucket (as Open gives), else made again as a cloud
		// one; a bucket given is the project's (each call sets it), so that one is made as a cloud project at once
		static Project localOrCloud(string pathOrName, string bucketName, System.Action<Project> open, System.Func<Project> cloud)
		{
			// Example: with no bucket argument and saved parameters naming a bucket, the local
			// project is opened, disposed, and cloud() opens the same path again.
			if (!string.IsNullOrEmpty(bucketName))
				return cloud();
			var local = new LocalProject(pathOrName);
			open(local);
			if (string.IsNullOrEmpty(local.Params.bucketName))
				return local;
			local.Dispose();
			return cloud();
		}

		// a project of the 3.99 layout: the folder storage alone
		public static Project OpenFolderStorageV3_99(string pathOrName) { return OpenFolderStorage(pathOrName, null); }
	}
}
