/*
 * Holds a project's parameters as a data-contract object that one shared
 * DataContractJsonSerializer writes to and reads from JSON. Clone makes a deep copy by writing and
 * reading it back, and before every write any unset dates are marked as UTC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace vib
{
	// The parameters a project keeps beside its items (the params item): its cloud id, revision numbers of its parts,
	// their checksums, the cloud storage it uses, its misc file groups and last scene.
	[Serializable, DataContract]
	public class ProjectParams
	{
		// the version of the parameters this library writes; older projects are converted
		public const string ClassVersion = "v4.00";

		[Serializable, DataContract]
		public class CloudStorage
		{
			[DataMember] public string api;
			[DataMember] public string localDir;
		}

		// a camera: its position, direction and up (the start camera of the viewer)
		[Serializable, DataContract]
		public class CamLoc
		{
			[DataMember] public Vector3 pos, dir, up;
		}

		[DataMember] public string version = ClassVersion;
		[DataMember] public string bucketName;
		[DataMember] public string bucketNameBeforeDetaching;
		[DataMember] public string revision;
		[DataMember] public string revisionBeforeDetaching;
		[DataMember] public string title;
		[DataMember] public string author;
		/// <summary>
		/// -1 marks a revision that was never set; the same holds for the revision fields below.
		/// </summary>
		[DataMember] public int vimedRevision = -1;
		[DataMember] public int viewerRevision = -1;
		[DataMember] public int watermarkRevision = -1;
		[DataMember] public int skyRevision = -1;
		[DataMember] public int settingsRevision = -1;
		[DataMember] public long vimedCRC, watermarkCRC, skyCRC, settingsCRC;
		[DataMember] public CloudStorage cloudStorage;
		[DataMember] public List<Project.MiscFilesGroup> miscFiles;
		[DataMember] public string lastScene;
		[DataMember] public DateTime lastSceneDate;
		[DataMember] public bool incompleted;
		[DataMember] public bool needCommit;
		[DataMember] public string homeViewpointId;
		[DataMember] public string campos;
		[DataMember] public string syncDate;
		[DataMember] public DateTime localDate;
		[DataMember] public DateTime Vimed;
		[DataMember] public string noSyncVimed;
		[DataMember] public string revitFilePath;
		[DataMember] public string workingFolderPath;

		// nothing was ever synchronised or committed
		public bool Empty { get { return string.IsNullOrEmpty(bucketName) && string.IsNullOrEmpty(revision); } }

		// the vimed (editor scene) is synchronised unless the project was told not to
		public bool SyncVimed { get { return string.IsNullOrEmpty(noSyncVimed); } }

		/// <summary>
		/// Null when no cloud storage is set, which makes the project reference non-local.
		/// </summary>
		public string GetLocalStoragePath() { return cloudStorage == null ? null : cloudStorage.localDir; }

		public void SetLastScene(string sceneName, DateTime date)
		{
			lastScene = sceneName;
			lastSceneDate = date;
		}

		/// <summary>
		/// A serialise-and-read round trip, so nested objects such as cloudStorage and miscFiles
		/// are copied, not shared.
		/// </summary>
		public ProjectParams Clone()
		{
			using (var ms = new MemoryStream())
			{
				Write(ms);
				ms.Position = 0;
				return Read(ms);
			}
		}

		/// <summary>
		/// One serializer for the type, built once and shared by all instances.
		/// </summary>
		static readonly DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ProjectParams));

		public void Write(Stream stream) { serializer.WriteObject(stream, this); }

		public static ProjectParams Read(Stream stream) { return (ProjectParams)serializer.ReadObject(stream); }

		/// <summary>
		/// Runs before each write and changes this object's own dates, so after Write an unset date
		/// has UTC kind.
		/// </summary>
		[OnSerializing]
		private void OnSerializing(StreamingContext context)
		{
			lastSceneDate = MinDateAsUtc(lastSceneDate);
			localDate = MinDateAsUtc(localDate);
			Vimed = MinDateAsUtc(Vimed);
		}

		// an unset date is written as UTC so it is not shifted below the minimum
		private static DateTime MinDateAsUtc(DateTime date)
		{
			// Only DateTime.MinValue is changed; any other date keeps its kind.
			return date == DateTime.MinValue ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date;
		}
	}
}
