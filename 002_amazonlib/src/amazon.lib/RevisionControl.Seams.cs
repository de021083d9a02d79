/*
 * Holds static handler fields of RevisionControl and two outward reports. onProgress hands a root
 * progress to the handlers in pz, and StatsSyncProject records a sync or commit as one statistics
 * entry tagged with the current session.
 */
using System;

namespace amazon.lib
{
	/// <summary>The backing fields the decompiled RevisionControl pieces use and no piece declares.</summary>
	public static partial class RevisionControl
	{
		/// <summary>progressCallback's handlers (amazon.res piece).</summary>
		static EventHandler<BelbevikProgressArgs> pz;
		/// <summary>OnCurrentUserLogin's and OnCurrentUserLogout's handlers (RevisionControl.ProjectsAndLogin.cs piece).</summary>
		static Action qa, qb;

		/// <summary>A root progress changed: progressCallback's handlers are told.</summary>
		internal static void onProgress(BelbevikProgressArgs args)
		{
			// The field is copied first, so a handler removed on another thread between the null
			// check and the call cannot leave the call on null.
			var ev = pz;
			if (ev != null) ev(null, args);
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
			// Null project, since and session values become empty strings, so every entry always
			// carries all four keys.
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
