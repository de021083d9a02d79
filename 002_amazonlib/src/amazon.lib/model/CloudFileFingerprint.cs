/*
 * One SQLite row per file hash; as the primary key, each hash is stored at most once.
 */
using SQLite;

namespace amazon.lib
{
	/// <summary>A row of the project database: the hash of a file already in the cloud storage (not uploaded again).</summary>
	public class CloudFileFingerprint
	{
		[PrimaryKey]
		public long hash { get; set; }
	}
}
