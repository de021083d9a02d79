/*
 * Connects the project's cloud revision control with S3 storage and the server web API. It reads a
 * remote revision's file table and metadata, and turns exceptions, especially WebException, into
 * Result/ResultInfo codes while sending throttled crash reports. Try wraps client calls and
 * retries lost connections with growing delays, and RaiseProgress forwards progress to subscribers
 * and the log. Commit checks rights, limits and local storage, uploads through S3Sample.Process or
 * ProcessExisting, and maps failures to a ResultInfo. The shared static fields ErrorMessage,
 * StackTrace, funcResInfo and crashInfo carry state between these helpers and are reset or
 * overwritten by each call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Amazon.Runtime.Internal.Util;
using Amazon.S3;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Amazon.Util;
using vib;
using vim;
using Process = vib.Utils.Process;

namespace amazon.lib
{
	/// <summary>
	/// Контроль версий для работы с облаком
	/// </summary>
	public static partial class RevisionControl
	{
		/// <summary>
		/// Extra text that a wrapped function may set; Try appends it to the stopwatch ExtInfo and
		/// clears it in its finally block after every attempt, so it never carries over to the next
		/// call.
		/// </summary>
		public static string funcResInfo;
		public static RevisionControl.MessageBoxRequest unprocessedSceneRequest;
		/// <summary>
		/// Invoked by RaiseProgress with a null sender.
		/// </summary>
		static EventHandler<BelbevikProgressArgs> progressChanged;
		public static RevisionControl.MessageBoxRequest3 projectWasChangedRequest;
		public static bool loadAllItems;
		public static Action<vib.Project.FileType, List<vib.Project.MiscFileItem>> OnMiscFilesListAdded;
		public static Action<vib.Project.FileType, List<vib.Project.MiscFileItem>> OnMiscFilesListDeleted;
		public static Action OnSheetsUpdated;
		public static Action<Result> OnMiscFilesBelbeVikror;
		public static Action<vib.Project.MiscFileItem> OnMiscFileItemChanged;
		public static Action<SViewPoint> OnViewpointChanged;
		public static Action<SViewPoint> OnHomeViewpointIdChanged;
		public static Action<List<ProjectItem>> OnProjectsListAdded;
		public static Action<List<ProjectItem>> OnProjectsListChanged;
		public static Action<List<ProjectItem>> OnProjectsListDeleted;
		public static Action<Result> OnProjectsListBelbeVikror;
		public static string cloudProjectsPath;
		public static GetLocalizedTextFunc getLocalizedText;
		/// <summary>
		/// Приглашения загруженны с сервера
		/// В параметр входят приглашения для добавления и приглашения для удаления.
		/// </summary>
		public static Action<List<UserInvite>> OnUserInviteAdded;
		public static Action<List<UserInvite>> OnUserInviteDeleted;
		static bool isEditorAvalable;
		static bool isEditorAvalableChecked;
		
		/// <summary>
		/// Returns the current header revision when its number matches, otherwise scans
		/// RemoteHeader.revisions linearly; for "7" with a current revision of 9, it searches the
		/// list for number 7 and throws if none is found.
		/// </summary>
		private static RevisionDesc getParamsFromDesc(string revisionStr, out string author, ref DateTime date)
		{
			// Int32.Parse throws FormatException for non-numeric input, and this method does not
			// catch it.
			int rev = Int32.Parse(revisionStr);
			ProjectRevision rec = S3Sample.RemoteHeader.revision;

			if (rev != rec.number)
			{
				// When the header holds only the current revision, no other number can be
				// resolved.
				if (S3Sample.RemoteHeader.revisions == null)
					throw new NotImplementedException("revision != rev.number");

				rec = null;
				foreach (var projectRevision in S3Sample.RemoteHeader.revisions)
				{
					if (rev == projectRevision.number)
					{
						rec = projectRevision;
						break;
					}
				}
				if (rec == null)
					throw new ApplicationException("Revision not found : " + revisionStr);
			}

			author = rec.author.fullName;
			date = rec.date;
			// A descriptor without a projectVersion is rejected as corrupted rather than given a
			// default.
			if (rec.desc.projectVersion == null)
				throw new ApplicationException("Project is corrupted");

			return rec.desc;
		}


		/// <summary>
		/// В параметр bOnlyParams надо передавать true когда просто читается proj-файл, чтобы не требовались права на получение 3D сцены
		/// А в коммите его надо обязательно переводить false, чтобы в редактор грузился без ссылочных файлов и не падал с NULL foto
		/// </summary>
		private static List<ProjectFile> readRemoteProjectTable(string revisionStr, out string author, out RevisionDesc revDesc, out string lastScene, ref DateTime date, bool bOnlyParams = false)
		{
			var comments = S3Sample.RemoteHeader.revision.description;
			// The remote key is "vims" plus the revision number. If that object cannot be read,
			// all values come from the header descriptor and no file list is returned.
			string revRemotePath = "vims" + revisionStr;
			if (!S3Sample.CheckReadObject(revRemotePath, true, false, "project"))
			{
				revDesc = getParamsFromDesc(revisionStr, out author, ref date);
				lastScene = null;
				return null;
			}

			revDesc = new RevisionDesc();
			List<ProjectFile> res = null;
			NameValueCollection metadata;

			// The parameters-only path reads just the metadata of ".project/" plus the key, so res
			// stays null; if that read fails, fixed defaults are returned instead.
			if (bOnlyParams) {
				DateTime metadataDate;
				if (!S3Sample.ReadingMetadata(".project/" + revRemotePath, out metadata, out metadataDate))
				{
					author = "unknown";
					revDesc.description = string.Empty;
					lastScene = null;
					revDesc.projectVersion = "v1.01"; //really old
					return null;					
				}
				date = metadataDate;
			} else {
				// The full path downloads the object into memory, decompresses it, decodes it as
				// UTF-8 and turns each text line into one ProjectFile; ReadingAnObject fills
				// metadata along the way.
				metadata = new NameValueCollection();
				res = new List<ProjectFile>();

				using (MemoryStream ms = new MemoryStream())
				{
					S3Sample.ReadingAnObject(revRemotePath, ms, "project", metadata);

					// ReadingObjectLastModified is read directly after ReadingAnObject so that it
					// reflects this object.
					date = S3Sample.ReadingObjectLastModified;
					byte[] fileBytes = Utils.Decompress(ms);
					using(var imageReader = new StringReader(Encoding.UTF8.GetString(fileBytes)))
					{
						var line = imageReader.ReadLine();
						while (line != null)
						{
							res.Add(new ProjectFile(line));
							line = imageReader.ReadLine();
						}
					}
				}
			}

			// Both paths end here; missing keys fall back to author "unknown", empty comments,
			// null lastScene and projectVersion "v1.01".
			author = S3Sample.GetMetadataValue(metadata, "author", true, "unknown");
			revDesc.description = S3Sample.GetMetadataValue(metadata, "comments", true, "");
			lastScene = S3Sample.GetMetadataValue(metadata, "lastScene", true, null);
			revDesc.projectVersion = S3Sample.GetMetadataValue(metadata, "projectVersion", false, "v1.01");

			return res;
		}


		/// <summary>
		/// Настраиваемый путь лога редактора, вычисляемый как-то снаружи
		/// </summary>
		public static string EditorLogPath { get; set; }

		internal static void ReportConvertFailed(Result res, string projectId)
		{
			// Environment.UserName can throw, so it is appended separately and any failure is
			// ignored; the report is still sent, with an empty body.
			string msg = String.Format("Unable to convert project {0} : [{1}] from ", projectId, res);
			try
			{
				msg += Environment.UserName;
			}
			catch (Exception)
			{
			}
			CrashInfo.ErrorReport(msg, "");
		}

		private static Result processUnknownException(Exception e)
		{
			return processUnknownExceptionInfo(e).res;
		}

		/// <summary>
		/// Stores the message and stack trace in the shared fields, sends a crash report at most
		/// once per 30 seconds, logs the exception, then classifies it: an inner WebException is
		/// delegated, sockets give NoConnections, out-of-memory gives Business, other WebExceptions
		/// give WebError, and everything else gives Failed.
		/// </summary>
		private static ResultInfo processUnknownExceptionInfo(Exception e)
		{
			string errorMsg = $"{e.Message}";
			RevisionControl.ErrorMessage = errorMsg;

			StackTrace = e.StackTrace;
			if (!string.IsNullOrEmpty(stackTrace))  //do not send it several times
			{
				StringBuilder sb = new StringBuilder();

				// diff is null when no report has been sent yet; HasValue is tested first, so
				// diff.Value is read only when a time exists. Example: last report 20 s ago means
				// no report, only the Log.Write below.
				TimeSpan? diff = DateTime.Now - crashInfo.lastReportSendTime;
				if (!crashInfo.lastReportSendTime.HasValue || diff.Value.TotalSeconds > 30)
				{
					crashInfo.lastReportSendTime = DateTime.Now;

					const int MaxReportLength = 64*1024;// bigger reports seems provoke 500 HTTP answers

					StringBuilder info = new StringBuilder();
					Log.FullLog(info, Log.LineMarker);

					sb.AppendFormat("Build No: {0}\n\nException : {1}\nLog : \n", Revision.revisionN, e.ToString());
					// TrimText receives the collected log together with the 64 KiB limit.
					CrashInfo.TrimText(info, sb, MaxReportLength);

					sb.AppendFormat("\nScores [{0}]\n\n", ScoreCounter.ToString());

					// Append user's interaction log for the last session
					// This is locked while S3Sample.AccountDB is loaded or sent to S3
					// Currently we send log with every save and this is why it is not null
					lock (S3Sample.AccountDB.logJournalLock)
					{
						// With more than 100 journal entries, the report keeps indices 0..10 and
						// everything from Count-90 on, with one "........." marker for the gap;
						// 250 entries give num2 = 160, so entries 0–10 and 160–249 are written.
						// With 100 or fewer, num1 = num2 = 0 and every entry passes.
						int num1 = 0;
						int num2 = 0;
						int offset = 100;
						if (S3Sample.AccountDB.logJournal.Count > offset)
						{
							num1 = 10;
							num2 = S3Sample.AccountDB.logJournal.Count - (offset - num1);
						}
						int num3 = 0;
						bool flag = false;
						foreach (LogJournalEntry log in S3Sample.AccountDB.logJournal)
						{

							if (num3 <= num1 || num3 >= num2)
							{
								sb.Append(log.GetDate().ToString("s"));
								sb.Append(" ");
								sb.Append(log.ToString());
								sb.Append('\n');
							}
							else if (!flag)
							{
								sb.AppendLine(".........");
								sb.AppendLine();
								flag = true;
							}
							++num3;
						}
					}

					if (crashInfo.SendEditorLog)
					{
						// The editor log is appended from the last position sent, and the returned
						// position is stored so the next report continues from there.
						string editorLog = EditorLogPath;
						if (!String.IsNullOrEmpty(editorLog) && File.Exists(editorLog))
							crashInfo.lastSendedEditorPos = CrashInfo.logAppendFile(editorLog, crashInfo.lastSendedEditorPos, sb, MaxReportLength);
					}

					string subjStr = Web.API_Ver + " belbevik bug report from " + GetRuntimeString() + " ";
					try
					{
						subjStr += Environment.UserName;
					}
					catch (Exception)
					{
					}
					ResultInfo resInfo = CrashInfo.ErrorReport(subjStr, sb.ToString());

					if (resInfo.IsSucceeded)
					{
						// Only after a successful send do the markers move to ten lines before the
						// current end, so a failed send keeps the older lines for the next report.
						Log.LineMarker = Log.LogLineCount > 10 ? Log.LogLineCount - 10 : 0;	// in the long run we do not need these line numbers any more... they are constant
						crashInfo.lastSendedJournalLine = S3Sample.AccountDB.logJournal.Count > 10 ? S3Sample.AccountDB.logJournal.Count - 10 : 0;
					}
				}
				// This log line is written whenever a stack trace exists, even when the report
				// itself was throttled.
				Log.Write("\n\nException : {0}\n \nScores [{1}]\n\n", e.ToString(), ScoreCounter.ToString());
			}

			// An inner WebException takes precedence over the outer exception's type.
			if (e.InnerException != null && e.InnerException is WebException)
			{
				return processWebExceptionInfo(e.InnerException as WebException);
			}

			if (e is SocketException || (e.InnerException != null && e.InnerException is SocketException))
				return new ResultInfo(Result.NoConnections, errorMsg, e);
			if (e is System.OutOfMemoryException)
				return new ResultInfo(Result.Business, errorMsg, e);
			if (e is WebException)
				return new ResultInfo(Result.WebError, errorMsg, e);
			else
				return new ResultInfo(Result.Failed, errorMsg, e);
		}

		/// <summary>
		/// Adapter that exposes only the Result code of the ResultInfo overload.
		/// </summary>
		private static bool processWebExceptionProtocolError(WebException e, out Result res)
		{
			ResultInfo resInfo;
			bool bProcessed = processWebExceptionProtocolError(e, out resInfo);
			res = resInfo.res;
			return bProcessed;
		}

		/// <summary>
		/// Returns true only for client errors (status below 500), with resInfo set; a missing
		/// response or a 5xx returns false and leaves resInfo as Failed. 413 maps to
		/// BelbevikCPULimit and 404 to NotFount; other codes are parsed from the body, then 403
		/// becomes AccessDenied.
		/// </summary>
		private static bool processWebExceptionProtocolError(WebException e, out ResultInfo resInfo)
		{
			HttpWebResponse errorResponse = (HttpWebResponse)e.Response;
			resInfo = new ResultInfo(Result.Failed, null, e);
			if (errorResponse != null && (int)errorResponse.StatusCode < 500)
			{
				if (errorResponse.StatusCode == HttpStatusCode.RequestEntityTooLarge)
				{
					resInfo = new ResultInfo(Result.BelbevikCPULimit, null, e);
					return true;
				}
				if (errorResponse.StatusCode == HttpStatusCode.NotFound)
				{
					resInfo = new ResultInfo(Result.NotFount, "Specified key not found on server", e);
					ErrorMessage = "Specified key not found on server";
					return true;
				}

				string resp = "";
				try
				{
					using (StreamReader stream = new StreamReader(errorResponse.GetResponseStream()))
					{
						resp = stream.ReadToEnd();
					}
				}
				catch
				{} //предыдущей ошибки было бы вполне достаточно

				// ParseServerRespond overwrites resInfo from the response body; the 403 and 401
				// checks below may override it again.
				Web.ParseServerRespond(errorResponse.ResponseUri.AbsoluteUri, errorResponse.ContentType, resp, out resInfo);

				if (errorResponse.StatusCode == HttpStatusCode.Forbidden)
				{
					resInfo = new ResultInfo(Result.AccessDenied, string.Empty, e);
					ErrorMessage = string.Empty;
				}

				else if (errorResponse.StatusCode == HttpStatusCode.Unauthorized && UserInfo.IsLogin)
				{
					// A 401 while logged in with a ticket that still checks out is reported as
					// NoConnections, which Try treats as retryable.
					var ticket = UserInfo.CurrentTicket.Value;
					Result res = Web.CheckTicket(ticket);
					if (res == Result.Success)
					{
						resInfo = new ResultInfo(Result.NoConnections, null, e);
					}
				}

				return true;
			}
			return false;
		}

		internal static Result processWebException(WebException e)
		{
			return processWebExceptionInfo(e).res;
		}

		/// <summary>
		/// Handled protocol errors return their mapped result; a failed one also goes through
		/// processUnknownExceptionInfo for logging and reporting, and that call's return value is
		/// discarded. Unhandled protocol errors and UnknownError go fully through
		/// processUnknownExceptionInfo.
		/// </summary>
		internal static ResultInfo processWebExceptionInfo(WebException e)
		{
			ResultInfo resInfo;
			if (e.Status == WebExceptionStatus.ProtocolError)
			{
				if (processWebExceptionProtocolError(e, out resInfo))
				{
					if (!resInfo.IsSucceeded)
						processUnknownExceptionInfo(e);

					return resInfo;
				}
			}
			else if (e.Status == WebExceptionStatus.UnknownError)
			{
				// An UnknownError whose message is exactly "Forbidden" maps to AccessDenied
				// without a report.
				if (e.Message == "Forbidden")
				{
					return new ResultInfo(Result.AccessDenied, null, e);
				}
			}

			if (e.Status == WebExceptionStatus.ProtocolError || e.Status == WebExceptionStatus.UnknownError)
			{
				return processUnknownExceptionInfo(e);
			}

			// All other statuses, such as timeouts or failed name resolution, become NoConnections
			// with a message of the form "message[Status]", plus the response URI when there is
			// one.
			string errorMsg = string.Format("{0}[{1}]", e.Message, e.Status);
			if (e.Response != null)
			{
				errorMsg += "\n";
				errorMsg += e.Response.ResponseUri;
			}
			RevisionControl.ErrorMessage = errorMsg;

			StackTrace = e.StackTrace;
			return new ResultInfo(Result.NoConnections, errorMsg, e);
		}

		/// <summary>
		/// The main routine that should be using from the client.
		/// </summary>
		internal static Result Try(Func<Result> func, string methodId = null, int numAttemps = -1)
		{
			if (string.IsNullOrEmpty(methodId))
				methodId = func.Method.Name;
			Result res = Result.Failed;
			bool skipCounter = Amazon.Util.UnityHelper.UnityRuntime;	// lock related issues on machine with Unity and Viewer
			// No stopwatch is created under the Unity runtime, so sw may be null, and the finally
			// block checks for that.
			using (vib.Utils.LogStopwatch sw = skipCounter ? null : new vib.Utils.LogStopwatch(methodId))
			{
				if (numAttemps < 0) numAttemps = S3Sample.settings.numAttemps;
				// The post-increment in the condition makes attempt 1-based inside the body.
				for (int attempt = 0; attempt++ < numAttemps; )
				{
					try
					{
						// Cleared on each attempt so that a message from a failed attempt does not
						// survive a later success.
						ErrorMessage = string.Empty;
						string userName = S3Sample.AccountDB.GetUserName(UserInfo.CurrentTicket);
						Start(userName == null ? "unknown" : userName, methodId, null);
						res = func();

					}
					catch (WebException e)
					{
						res = processWebException(e);
						if (res == Result.NoConnections)
						{
							if (attempt < numAttemps)
							{
								const int sleepTime = 1000;
								// The delay doubles with each attempt: 1 s after the first
								// failure, 2 s after the second, and so on.
								int sleepMS = (1 << (attempt - 1)) * sleepTime;
								Thread.Sleep(sleepMS);
								Log.Write("NoConnections : attempt {0}", attempt);
							}
							// After the last attempt the loop condition fails, so res stays
							// NoConnections.
							continue; // try more
						}
					}
					catch (UserCancelException)
					{
						return Result.UserCancel;
					}
					catch (TimeoutException e)
					{
						RevisionControl.ErrorMessage = e.Message;
						return Result.Failed;
					}
					catch (IOException e)
					{
						return ProcessException(e, null);
					}
					catch (UnauthorizedAccessException e)
					{
						return ProcessException(e, null);
					}
					catch (Exception e)
					{
						// Any other exception is classified once and never retried.
						return processUnknownException(e);
					}
					finally
					{
						// Runs on every return, continue and break, so ExtInfo ends up describing
						// the last attempt.
						if (sw != null)
						{
							sw.ExtInfo = string.Format("  res={0}, {1}", res, string.IsNullOrEmpty(funcResInfo) ? "" : funcResInfo);
						}
						funcResInfo = null;
					}

					// Reached when func returned normally or a WebException mapped to something
					// other than NoConnections.
					break;
				}
			}

			return res;
		}

		/// <summary>
		/// Same retry and backoff logic as the Result overload; here UserCancel and Timeout results
		/// also carry the exception, and the timeout message is kept in the result.
		/// </summary>
		internal static ResultInfo Try(Func<ResultInfo> func, string methodId = null, int numAttemps = -1)
		{
			if (string.IsNullOrEmpty(methodId))
				methodId = func.Method.Name;
			ResultInfo res = new ResultInfo(Result.Failed, null, null);
			bool skipCounter = Amazon.Util.UnityHelper.UnityRuntime;	// lock related issues on machine with Unity and Viewer
			using (vib.Utils.LogStopwatch sw = skipCounter ? null : new vib.Utils.LogStopwatch(methodId))
			{
				if (numAttemps < 0) numAttemps = S3Sample.settings.numAttemps;
				for (int attempt = 0; attempt++ < numAttemps; )
				{
					try
					{
						ErrorMessage = string.Empty;

						string userName = S3Sample.AccountDB.GetUserName(UserInfo.CurrentTicket);
						Start(userName == null ? "unknown" : userName, methodId, null);
						res = func();
					}
					catch (WebException e)
					{
						res = processWebExceptionInfo(e);
						if (res.res == Result.NoConnections)
						{
							if (attempt < numAttemps)
							{
								const int sleepTime = 1000;
								int sleepMS = (1 << (attempt - 1)) * sleepTime;
								Thread.Sleep(sleepMS);
								Log.Write("NoConnections : attempt {0}", attempt);
							}
							continue; // try more
						}
					}
					catch (UserCancelException e)
					{
						return new ResultInfo(Result.UserCancel, null, e);
					}
					catch (TimeoutException e)
					{
						RevisionControl.ErrorMessage = e.Message;
						return new ResultInfo(Result.Failed, e.Message, e);
					}
					catch (IOException e)
					{
						return ProcessExceptionInfo(e, null);
					}
					catch (UnauthorizedAccessException e)
					{
						return ProcessExceptionInfo(e, null);
					}
					catch (System.Exception e)
					{
						return processUnknownExceptionInfo(e);
					}
					finally
					{
						if (sw != null)
						{
							sw.ExtInfo = string.Format("  res={0}, {1}", res.res, string.IsNullOrEmpty(funcResInfo) ? "" : funcResInfo);
						}
						funcResInfo = null;
					}

					break;
				}
			}

			return res;
		}

		/// <summary>
		/// Processing async exceptions
		/// Same priorities as Try does
		/// </summary>
		internal static ResultInfo ProcessAsyncExceptonInfo(Exception exception)
		{
			// Checks types in the same order as Try's catch clauses, so the generic fallback comes
			// last. There is no retry here, and TimeoutException does not set ErrorMessage.
			if (exception is WebException)
			{
				return processWebExceptionInfo(exception as WebException);
			}
			if (exception is UserCancelException)
			{
				return new ResultInfo(Result.UserCancel, null, exception);
			}
			if (exception is TimeoutException)
			{
				return new ResultInfo(Result.Failed, exception.Message, exception);
			}
			if (exception is IOException)
			{
				return ProcessExceptionInfo(exception, null);
			}
			if (exception is UnauthorizedAccessException)
			{
				return ProcessExceptionInfo(exception, null);
			}
			return processUnknownExceptionInfo(exception);
		}

		static User CurrentUser { get; set; }

		internal static void RaiseProgress(BelbevikProgressArgs args, string message = null)
		{
			// The handler is copied to a local first, so a subscriber removed between the null
			// check and the call cannot cause a NullReferenceException.
			EventHandler<BelbevikProgressArgs> evt = progressChanged;
			if (evt != null)
			{
				evt(null, args);
			}
			Boolean bNetLog = vib.Utils.GlobalConfig.HasLogFlags(vib.Utils.GlobalConfig.LogFlag.NetLog);
			if (bNetLog)
			{
				ScoreCounter.ScoreInfo scoreInfo = ScoreCounter.GetScoreInfo();
				StringBuilder sb = new StringBuilder();
				if (scoreInfo != null)
				{
					Log.appendSizeString(sb, scoreInfo.transferredBytes);
					sb.Append("/");
					Log.appendSizeString(sb, scoreInfo.totalBytes);
				}
				// With network logging on, the value is written in "g2" invariant format (0.4567
				// becomes "0.46"), followed by transferred/total bytes when score info exists.
				Log.Write("{0}:{1} '{2}' {3}", args.Message, args.Value.ToString("g2", CultureInfo.InvariantCulture.NumberFormat), message, sb.ToString());
			}
		}

		private static string GetRuntimeString()
		{
			// Appends "Viewer" to the runtime name under the Unity runtime; the text goes into
			// crash report subjects.
			return Amazon.Util.UnityHelper.Runtime + (Amazon.Util.UnityHelper.UnityRuntime ? "Viewer" : "");
		}

		/// <summary>
		/// Загружает проект в облако.
		/// </summary>
		internal static ResultInfo Commit(string projectPath, bool bNew, string userComments, ITicket ticket, BelbevikProject project, 
			string licenseIdForNewProject, BelbevikProgressArgs progress = null, bool showShare = false)
		{
			// Uploads the project. If no project is passed, one is created from the path and
			// disposed at the end. New projects get a cloud user, a limits check, their local
			// storage folder created, and PutNewProject4. Existing ones must match the cloud
			// storage, have write access and an existing local folder. On success the project
			// date, misc-files cache and project file are saved.
			ResultInfo res = new ResultInfo(Result.Failed, null, null);
			ErrorMessage = string.Empty;
			bool needRelease = false;
			User user = null;
			try
			{
				using (new ResetScoreCounter())
				using (new vib.Utils.LogStopwatch(string.Format("Commit : path [{0}] comments [{1}]", projectPath, userComments)))
				{
					// The score counter scope is set to PrepareCommit before any transfer starts,
					// for progress scoring.
					ScoreCounter.Init(0, SyncOperation.PrepareCommit);

					Log.StartCounting();	// for download progress scoring
					
					if (project == null)
					{
						project = BelbevikProject.Create(projectPath);
						needRelease = true;
					}
					Belbevik.SetWriteChunksAsId(false);

					DateTime now = DateTime.Now;
					// now stamps the local project, while changeDate is a UTC Unix timestamp sent
					// with statistics.
					string changeDate = ConvertToUnixTimestamp(DateTime.UtcNow).ToString();
					try
					{
						if (bNew)
						{
							res = Web.CreateUserForNewProject(out user, project, licenseIdForNewProject);
							// Start runs before the result check, so even a failed user creation
							// is logged under "checkin".
							Start(user, "checkin", project.Name);
							if (!res.IsOk) return res;

							res = project.GetCheckLimits(user);
							if (!res.IsOk) return res;

							string fallback = project.Params.GetLocalStoragePath();
							if (!String.IsNullOrEmpty(fallback))
							{
								try
								{
									string path = Path.Combine(project.Params.GetLocalStoragePath(), project.Params.bucketName);
									// CreateDirectory does nothing when the folder already exists;
									// existing projects, by contrast, fail below if the folder is
									// missing.
									Directory.CreateDirectory(path);        // wizard has to chek dir existing and has to ask new localStorage, but someone can remove local storage after wizard
								}
								catch (Exception e)
								{
									Log.Write(e.ToString());
									return new ResultInfo(Result.LocalStorageFolderNotExist, null, e);
								}
							}
							res = S3Sample.Process(user, () => PutNewProject4(project, userComments, progress), fallback, S3Sample.ProcessFlags.ConnectS3, funcName: "PutNewProject4");
						}
						else
						{
							if (!Web.CheckSameCloudStorage(project.Params.cloudStorage))
							{
								return new ResultInfo(Result.CloudInstanceAccessDenied, null);
							}

							//важно чтобы проверка прав была до скачивания юзера!
							BelbevikProjectInfo projectHeader;
							// A ProjectNotFound result is tolerated here; projectHeader is then
							// tested at the upload step to choose between ProcessExisting and
							// Process.
							res = BelbevikProject.GetHeader(project.GetProjectReference(), out projectHeader);

							if (!res.IsOk && res.res != Result.ProjectNotFound)
								return res;
							// Write access is checked only when the header was read, before the
							// user is fetched.
							if (res.IsOk && projectHeader.accessLevel < AccessLevel.WRITE_ACCESS)
							{
								Log.Write("Commit : You have no rigth to commit changes");
								return new ResultInfo(Result.NoRights, "You have no rigth to commit changes", null);
							}

							res = User.GetUser(out user, false, project.Params.bucketName);
							if (!res.IsSucceeded)
							{
								Log.Write("IdentificationFailed failed");
								return res;
							}
							Start(user, "commit", project.Name);

							res = project.GetCheckLimits(user);
							if (!res.IsOk) return res;

							string fallback = project.Params.GetLocalStoragePath();
							if (!String.IsNullOrEmpty(fallback))
							{
								try
								{
									string path = Path.Combine(project.Params.GetLocalStoragePath(), project.Params.bucketName);
									if (!Directory.Exists(path))        // wizard has to check dir existing and has to ask new localStorage, but someone can remove local storage after wizard
									{
										return new ResultInfo(Result.LocalStorageFolderNotExist, "Local storage folder not exist", null);
									}
								}
								catch (Exception e)
								{
									Log.Write(e.ToString());
									return new ResultInfo(Result.LocalStorageFolderNotExist, null, e);
								}
							}

							if (projectHeader != null) //no vim_editor folder, so we have new project)
							{
								res = S3Sample.ProcessExisting(user, project, () => new ResultInfo(PutProject4(project, userComments, progress)), S3Sample.ProcessFlags.ConnectS3, funcName: "PutProject");
							}
							else
							{
								res = S3Sample.Process(user, () => new ResultInfo(PutProject4(project, userComments, progress)), fallback, S3Sample.ProcessFlags.ConnectS3, funcName: "PutNewProject");
							}
						}
					}
					catch (S3Sample.GetObjectException e)
					{
						ErrorMessage = string.Format("Error : key '{0}' not found", e.Message);
						res = new ResultInfo(ProcessException(e, project, needRelease, Result.NotFount, "Failed to read : {0}", e.Message), null);
						return res;
					}
					catch (WebException e)
					{
						Log.Write("Error : [{0}]", e.Message);
						// Client protocol errors return their mapped result; anything else is
						// rethrown to the outer catch, which ends in processUnknownExceptionInfo.
						if (e.Status == WebExceptionStatus.ProtocolError)
						{
							ResultInfo resInfo;
							if (processWebExceptionProtocolError(e, out resInfo))
							{
								return resInfo;
							}
							else throw; // пусть обработается снаружи
						}
						// When a new project with parameters hits another network failure, its
						// parameters are marked incomplete and written locally before
						// NoConnections is returned.
						if (bNew && !project.Params.Empty)
						{
							project.Params.incompleted = true;
							project.WriteProjectParams(user.Name, now, false);
						}

						RevisionControl.ErrorMessage = e.Message;
						res = new ResultInfo(Result.NoConnections, e.Message, e);
						return res;
					}
					catch (AmazonDBException e)
					{
						Log.Write("Error : [{0}]", e.Message);
						res = new ResultInfo(ProcessException(e, project, needRelease, Result.DbError), null, e);
						return res;
					}
					catch (AmazonS3Exception e)
					{
						Log.Write("Error : [{0}], code: {1}", e.Message, e.StatusCode);
						res = new ResultInfo(ProcessException(e, project, needRelease, Result.DbError), e.Message);
						return res;
					}

					if (res.IsOk)
					{
						if (SendStatistics)
						{
							// тут лучше бы в любом случае попробовать, no harm - only statistics
							amazon.lib.v2.RevisionControl.StatsSyncProject(SyncOperation.Commit, project.Params.bucketName, changeDate);
						}
						project.SetDate(now);
					}

					// A project missing on the server loses its bucket name, and the change is
					// saved.
					if (res.res == Result.ProjectNotFound)
					{
						project.Params.bucketName = null;
						project.FlushAndSave();
					}
				}
			}
			catch (UserCancelException)
			{
				Log.Write("Commit : User cancel");
				// Cancelling a new check-in asks the server to remove the partly created project.
				// The result of that request is ignored, and UserCancel is returned either way.
				if (bNew)
				{
					Try(() =>
						Web.TryWithHandle500(() => {
							ResultInfo resInfo;
							Web.Request(Web.Methods.projectRemove, out resInfo, Web.PROJECT_ID_TAG, project.Params.bucketName);
							return resInfo;
						}, "projectRemoveOnCancelCheckin")
					);
				}
				res.res = Result.UserCancel;
				return res;
			}
			catch (IOException e)
			{
				return new ResultInfo(ProcessException(e, project, needRelease), null);
			}
			catch (Exception e)
			{
				// The "preCommit" log entry covers failures that happen before any user was
				// identified.
				if (user == null)
					Start("Not logged in", "preCommit", project != null ? project.Name : null);
				// A project supplied by the caller is reverted without saving; a project created
				// here is disposed in finally instead.
				if (project != null && !needRelease)
					project.RevertOrDispose(allowSave: false);
				res = processUnknownExceptionInfo(e);
			}
			finally
			{
				// This finally block also runs after the early returns above; it reads the res
				// variable as last assigned.
				if (res.IsOk)
				{
					MiscFilesAPI mfAPI = MiscFilesAPI.Instance;
					
					if ((object)mfAPI.CurrentProjectReference() != null)
					{
						//отсылаем локально изменённые идентификаторы проектов в редактор
						mfAPI.FlushCache(project, deferred: false);
						var cacheSheets = mfAPI.getCache().sheets;
						if (cacheSheets != null)
						{
							cacheSheets.synced = true;
						}
					}
					project.FlushAndSave();
				}
				if (needRelease)
					project.Dispose();
			}

			return res;
		}

		/// <summary>
		/// Under the Unity runtime, a project whose version compares lower than ClassVersion keeps
		/// its own version string; otherwise ClassVersion is used. For example, ClassVersion
		/// "v1.05" and project "v1.02" give "v1.02" in Unity and "v1.05" elsewhere.
		/// </summary>
		private static string getProjectVersionForSave(BelbevikProject project)
		{
			//сохраняем в новом формате после модернизации
			if (Amazon.Util.UnityHelper.UnityRuntime 
				&& string.Compare(vib.ProjectParams.ClassVersion, project.Params.version) > 0)
			{
				return project.Params.version;
			}
			else
			{
				return vib.ProjectParams.ClassVersion;
			}
		}
	}
}
