using System;

namespace amazon.lib
{
	/// <summary>Members the RevisionControl pieces call on one another that no piece declares.</summary>
	public static partial class RevisionControl
	{
		/// <summary>Progress of the running storage operation (its root BelbevikProgressArgs' changes).</summary>
		public static event EventHandler<BelbevikProgressArgs> progressCallback;

		internal static void onProgress(BelbevikProgressArgs args)
		{
			var ev = progressCallback;
			if (ev != null) ev(null, args);
		}

		/// <summary>Whether sync and commit report statistics (the host's setting).</summary>
		public static bool SendStatistics = true;

		/// <summary>Counts an event of a project in the statistics (kind: "model", ...).</summary>
		public static void AddStatsEvent(string bucketName, string kind)
		{
			if (SendStatistics)
				vim.Statistics.AddStat(vim.StatActionType.SyncStatistics, "project", bucketName + ":" + kind);
		}

		/// <summary>Try with a result of a ResultInfo kind.</summary>
		internal static T Try<T>(Func<T> func, string methodId = null, int numAttemps = -1) where T : ResultInfo
		{
			return (T)Try((Func<ResultInfo>)(() => func()), methodId, numAttemps);
		}
	}
}

namespace amazon.lib.v2
{
	public static partial class RevisionControl
	{
		/// <summary>Reports a sync or commit of a project (since: when it began, unix time) in the statistics session.</summary>
		public static void StatsSyncProject(SyncOperation operation, string bucketName, string since)
		{
			vim.Statistics.AddStat(vim.StatActionType.SyncStatistics, new System.Collections.Generic.Dictionary<string, string>
			{
				{ "operation", operation.ToString() },
				{ "project", bucketName ?? string.Empty },
				{ "since", since ?? string.Empty },
				{ "session", SessionId ?? string.Empty },
			});
		}
	}
}
