using System.IO;

namespace vim4
{
	// A project being fetched from the cloud into a local project file (BelbevikProject.downloadFilesFromCloud).
	public static class NewProject
	{
		// what the cloud's revision holds: the revisions and checksums of the project's items, its archive's size
		public class RevDesc
		{
			public int vimedRevision = -1, skyRevision = -1, watermarkRevision = -1, settingsRevision = -1;
			public long vimedCRC, skyCRC, watermarkCRC, settingsCRC;
			public long archiveSize;
		}

		public class Params
		{
			// the project file to write
			public string path;
			public string bucketName;
			// the project's description, shown with the progress
			public string projectDesc;
			public RevDesc projectRevDesc = new RevDesc();
			public FileAccess fileAccess = FileAccess.ReadWrite;
		}
	}
}
