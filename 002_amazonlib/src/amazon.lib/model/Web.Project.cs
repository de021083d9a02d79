/*
 * Adds project-level helpers to Web. They compare a project's recorded cloud with ServerUrl, offer
 * upload overloads that all funnel into Request, and give the file download and URL cache
 * progress-reporting variants. The download calls run on a pool thread through the retry loop of
 * DownloadFileTry and report through callbacks, so the file is not there yet when the call
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using LitJson;
using vib;

namespace amazon.lib
{
	/// <summary>The web API calls that deal in projects: their cloud storage, uploads with progress, downloads.</summary>
	public static partial class Web
	{
		/// <summary>Records in a project's parameters which cloud (the current server) its storage is on.</summary>
		public static void UpdateCloudStorageParam(ref ProjectParams.CloudStorage cloudStorage)
		{
			// The object is replaced rather than edited, so the caller's variable ends up pointing
			// at a new instance. Only localDir is carried over, and a null input gives a new
			// object with a null localDir.
			string localDir = cloudStorage != null ? cloudStorage.localDir : null;
			cloudStorage = new ProjectParams.CloudStorage { api = ServerUrl, localDir = localDir };
		}

		/// <summary>Whether a project's storage is on the current server's cloud (a project that never said is).</summary>
		public static bool CheckSameCloudStorage(ProjectParams.CloudStorage cloudStorage)
		{
			if (cloudStorage == null || string.IsNullOrEmpty(cloudStorage.api))
				return true;
			return string.Equals(cloudStorage.api.TrimEnd('/'), ServerUrl, StringComparison.OrdinalIgnoreCase);
		}

		//----- uploads ---------------------------------------
		public static JsonData Upload(Methods method, List<MultipartFormDataItem> files, out ResultInfo resInfo, params string[] prms)
		{
			return Request(method, files, out resInfo, prms);
		}

		public static JsonData Upload(Methods method, List<MultipartFormDataItem> files, out Result res, params string[] prms)
		{
			ResultInfo resInfo;
			var data = Request(method, files, out resInfo, prms);
			// Only the code is handed back; the message and exception carried by ResultInfo are
			// dropped.
			res = resInfo.res;
			return data;
		}

		/// <summary>An upload whose progress goes to 1 when it is done.</summary>
		public static JsonData Upload(Methods method, List<MultipartFormDataItem> files, out Result res, BelbevikProgressArgs progress, params string[] prms)
		{
			// Progress jumps from 0 straight to 1; nothing reports the bytes in between.
			if (progress != null) progress.SetValue(0f);
			var data = Upload(method, files, out res, prms);
			if (progress != null) progress.SetValue(1f);
			return data;
		}

		//----- downloads with progress ---------------------------------------
		/// <summary>Downloads into a file, numAttemps times at most while the server cannot be reached (-1: the default);
		/// progress is told the size; priority is kept for the transfer queue of the service.</summary>
		public static void DownloadFileTry(string url, string outputFileName, int timeoutMs, Action<ResultInfo, NameValueCollection, bool> answer,
			ProgressAsyncInterface progress, int numAttemps = -1, int priority = 1)
		{
			ThreadPool.QueueUserWorkItem(_ =>
			{
				ResultInfo resInfo = null;
				NameValueCollection headers = null;
				// A positive numAttemps wins; otherwise NumAttempts is used, floored at 1. With
				// numAttemps -1 and NumAttempts 3, the download is tried three times.
				int attempts = numAttemps > 0 ? numAttemps : Math.Max(1, NumAttempts);
				for (int attempt = 0; attempt < attempts; attempt++)
				{
					// Cancellation is checked only before each attempt, and it gives Canceled
					// without touching the output file.
					if (progress != null && progress.isCancelRequest())
					{
						resInfo = new ResultInfo(Result.Canceled);
						break;
					}
					resInfo = downloadFile(url, outputFileName, timeoutMs > 0 ? timeoutMs : TimeoutMs, out headers);	// 0: the default, as Request takes it
					// Retrying stops on any result that isConnectionError does not match, success
					// included.
					if (!isConnectionError(resInfo.res))
						break;
				}
				if (progress != null && resInfo.IsOk)
				{
					// The size is read back from the finished file and given to progress as both
					// the done and the total amount.
					long size = new System.IO.FileInfo(outputFileName).Length;
					progress.setOperation(0, size, size);
					progress.set(1f, null);
				}
				// The callback runs on the pool thread, and its third argument is always false.
				if (answer != null)
					answer(resInfo, headers, false);
			});
		}

		public static void DownloadFileTry(string url, string outputFileName, Action<ResultInfo, NameValueCollection, bool> answer,
			ProgressAsyncInterface progress, int numAttemps = -1, int priority = 1)
		{
			// This overload always passes TimeoutMs.
			DownloadFileTry(url, outputFileName, TimeoutMs, answer, progress, numAttemps, priority);
		}

		/// <summary>The cached copy of an address, with the download's progress.</summary>
		public static void RequestCachedDowloadUrl(string url, Action<Result, string> answer, bool mainThread, ProgressAsyncInterface progress)
		{
			if (string.IsNullOrEmpty(url))
			{
				if (answer != null) answer(Result.InvalidArgument, null);
				return;
			}
			string path = CacheDowloadedUrl(url, false);
			// A cache hit answers at once on the calling thread even when mainThread is true; only
			// the answer to a download is posted through MainThreadActions.
			if (System.IO.File.Exists(path))
			{
				if (answer != null) answer(Result.OK, path);
				return;
			}
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
			DownloadFileTry(url, path, (resInfo, headers, sync) =>
			{
				if (answer == null) return;
				// A failed download answers with a null path.
				string p = resInfo.IsOk ? path : null;
				if (mainThread) vim.MainThreadActions.Add(() => answer(resInfo.res, p));
				else answer(resInfo.res, p);
			}, progress);
		}
	}
}
