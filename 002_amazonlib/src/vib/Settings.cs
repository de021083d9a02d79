/*
 * Reads library settings from the global configuration through one lazily made instance.
 */
namespace vib
{
	// the library's own settings (from the global configuration)
	public class Settings
	{
		static Settings instance;

		public static Settings Instance { get { return instance ?? (instance = new Settings()); } }

		// how many items DownloadItems fetches at once
		public int ParallelDownloadCount
		{
			get
			{
				int n;
				// A missing, unparsable or non-positive value gives 4.
				return int.TryParse(Utils.GlobalConfig.Get("parallel_download_count"), out n) && n > 0 ? n : 4;
			}
		}
	}
}
