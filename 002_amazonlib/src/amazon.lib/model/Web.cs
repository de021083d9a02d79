/*
 * Builds and sends every web API call. A Methods member becomes a URL path, parameters are
 * form-encoded together with the user's ticket, and the JSON answer or the failure is folded into
 * a ResultInfo. Request is the one synchronous path; RequestTry, RequestAsync and DownloadFileTry
 * wrap it, or downloadFile, on pool threads and retry while isConnectionError holds. Every request
 * shares the static cookie container, timeout, proxy settings and ServerUrl. Every outcome updates
 * LastConnected, whose changes raise the connection events. Downloads go through a temporary file
 * and an optional cache whose file names are the SHA-1 of the URL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using LitJson;
using vim;

namespace amazon.lib
{
	/// <summary>
	/// The client of the product's web API. A method is posted to {ServerUrl}/{area}/{action}
	/// (projectGetList -> project/getList) as form fields, with the ticket of the current user;
	/// the server answers JSON: { "result": code, "message": text, ... }.
	/// </summary>
	public static partial class Web
	{
		/// <summary>
		/// Member names become URL paths through MethodPath, so renaming a member changes the
		/// address it posts to. markerCommentAdd, for example, posts to marker/commentAdd.
		/// </summary>
		public enum Methods
		{
			PROJECT_SET_PREVIEW, avatarUpload, errorReport, licenseGetTeam, licenseTeam,
			markerAdd, markerCommentAdd, markerCommentList, markerDelete, markerGet, markerList, markerRead, markerReadComments, markerSync,
			projectAddContents, projectAddDocumentContents, projectAddDocumentPartContents, projectAddDocumentParts, projectAddDocuments,
			projectAddMarkerTags, projectAddRevision, projectArchive, projectChangeHomeViewpoint, projectCommit, projectCommitRevision, projectCreate,
			projectEdit, projectGet, projectGetAccess, projectGetContents, projectGetDocumentContents, projectGetDocumentPartContents,
			projectGetDocumentParts, projectGetDocuments, projectGetList, projectGetRevisions, projectLock, projectPermissions, projectRemove,
			projectReportHistorySend, projectReportMembersDelete, projectReportMembersEdit, projectReportMembersGet, projectReportSend,
			projectShare, projectSwitchToRevision, projectTeam, projectTeamEditAccess, projectTeamEditAccess2, projectTeamInvite,
			projectTeamInvite2, projectTeamPendingRemove, projectUnlock, projectUnsubscribe, regionServices,
			screenShotCreate, screenShotDelete, screenShotList, statisticsCrashFeedbackBatch, stats,
			trackAdd, trackList, trackRemoveByName, updateThumbnail,
			userAuthAndRedirect, userData, userEdit, userGet, userGetLimits, userInviteAccept, userInviteReject, userInvites,
			userLicenses, userLogout, userRegister, userAuth, userCheckTicket, serverNodes,
			viewpointAdd, viewpointAddBatch, viewpointEdit, viewpointEditBatch, viewpointEditById, viewpointGet, viewpointList,
			viewpointRemove, viewpointRemoveBatch,
		}

		public enum ProjectPage
		{
			Main,
			Team,
			CreateReport,
		}

		public const string PROJECT_ID_TAG = "project_id";
		public const string MARKER_ID_TAG = "marker_id";
		public const string VIEWPOINT_ID_TAG = "viewpoint_id";
		public const string SCREENSHOT_ID_TAG = "screenshot_id";
		public const string USER_ID_TAG = "user_id";
		public const string TICKET_TAG = "ticket";
		public const string API_Ver = "v4";
		/// <summary>Largest attachment the server takes (bytes).</summary>
		public const int MAX_UPLOAD_SIZE = 20 * 1024 * 1024;
		/// <summary>Attempts of the *Try calls when the server cannot be reached.</summary>
		public static int NumAttempts = 3;
		/// <summary>
		/// In milliseconds, applied to both the request timeout and the read/write timeout. The
		/// overloads that take a timeout fall back to it when given 0 or less.
		/// </summary>
		public static int TimeoutMs = 30000;

		/// <summary>The server address, from the settings (the app sets it; a region's url replaces it).</summary>
		public static string ServerUrl
		{
			// The lock pairs the read with the setter's write. The setter trims trailing slashes
			// and turns an empty value into null, which methodUrl treats as no server.
			get { lock (sync) return serverUrl; }
			set { lock (sync) serverUrl = string.IsNullOrEmpty(value) ? null : value.TrimEnd('/'); }
		}

		public static string EvvirelDomain
		{
			get { return ServerUrl; }
		}

		static readonly object sync = new object();
		/// <summary>
		/// Starts from an environment variable, so ServerUrl stays null until that variable is set
		/// or the app assigns a value.
		/// </summary>
		static string serverUrl = Environment.GetEnvironmentVariable("EVVIREL_SERVER_URL");
		/// <summary>
		/// Shared by every request, so cookies the server sets persist across calls. clearCookies
		/// swaps in a new container.
		/// </summary>
		static CookieContainer cookies = new CookieContainer();
		static bool lastConnected;
		/// <summary>
		/// Each listener stays registered while it returns true; NotifyBackgroundListeners drops
		/// the rest.
		/// </summary>
		static readonly List<Func<bool>> backgroundListeners = new List<Func<bool>>();

		public static event Action<bool> OnConnectionChanged;
		public static event Action OnConnectionLost;
		public static event Action OnConnectionEstablished;
		public static event Action OnInvalidTicket;

		/// <summary>Whether the last request reached the server.</summary>
		public static bool LastConnected
		{
			get { return lastConnected; }
			private set
			{
				// Events fire only on a change, so a run of failures raises OnConnectionLost once.
				// Each handler is copied to a local first so an unsubscribe in between cannot
				// leave a null call. Handlers run on whichever thread made the request.
				if (lastConnected == value)
					return;
				lastConnected = value;
				var changed = OnConnectionChanged;
				if (changed != null) changed(value);
				var ev = value ? OnConnectionEstablished : OnConnectionLost;
				if (ev != null) ev();
			}
		}

		//----- proxy ---------------------------------------
		// the proxy kept in the global config (set there when a check through it succeeds), from the start
		static ProxySetting proxySettings = vib.Utils.GlobalConfig.GetProxySettings();

		/// <summary>The proxy the requests go through; null: the one kept in the global config.</summary>
		public static ProxySetting ProxySettings
		{
			get { return proxySettings; }
			// Assigning null reloads the value from the global config instead of storing null.
			// FixMonoProxyBug and TurnProxyOff read the field without a null check.
			set { proxySettings = value ?? vib.Utils.GlobalConfig.GetProxySettings(); }
		}

		public static void TurnProxyOff()
		{
			// Edits the shared object in place, so every request created afterwards goes direct,
			// and the off state is saved.
			proxySettings.IsOn = false;
			vib.Utils.GlobalConfig.SetProxySettings(proxySettings);
		}

		/// <summary>Applies the proxy settings and checks the server through them: ACTION_COMPLETE if it answers (the
		/// proxy is then kept).</summary>
		public static void ApplyChangesAndCheck(Action<Result> answer)
		{
			ThreadPool.QueueUserWorkItem(_ =>
			{
				// createRequest reads proxySettings for every request, so this check already goes
				// through whatever was assigned to ProxySettings. Only saving it to the global
				// config waits for success.
				var res = IsConnected() ? Result.ACTION_COMPLETE : Result.NoConnection;
				if (res == Result.ACTION_COMPLETE)
					vib.Utils.GlobalConfig.SetProxySettings(proxySettings);
				// The answer is always posted to MainThreadActions, never called on the pool
				// thread.
				if (answer != null) MainThreadActions.Add(() => answer(res));
			});
		}

		/// <summary>Sets the proxy (if on) and the credentials on a request made elsewhere.</summary>
		public static void FixMonoProxyBug(HttpWebRequest request)
		{
			// A proxy that is on but has no host, or has a port outside 1–65535, is ignored and
			// the request goes direct. Credentials are attached only when a user name is set.
			if (proxySettings.IsOn && proxySettings.IsValid)
			{
				var proxy = new WebProxy(proxySettings.host, proxySettings.port);
				if (!string.IsNullOrEmpty(proxySettings.UserName))
					proxy.Credentials = new NetworkCredential(proxySettings.UserName, proxySettings.Password);
				request.Proxy = proxy;
			}
			else
				request.Proxy = null;
		}

		//----- addresses ---------------------------------------
		/// <summary>projectGetList -> "project/getList".</summary>
		public static string MethodPath(Methods method)
		{
			// For projectGetList the scan stops at i = 7 on 'G', giving "project" + "/" + "g" +
			// "etList".
			string name = method.ToString();
			int i = 0;
			while (i < name.Length && !char.IsUpper(name[i])) i++;
			// A name that starts with a capital (PROJECT_SET_PREVIEW, i = 0) or has none (stats, i
			// = length) is returned unchanged.
			if (i == 0 || i == name.Length)
				return name;
			return name.Substring(0, i) + "/" + char.ToLowerInvariant(name[i]) + name.Substring(i + 1);
		}

		static string methodUrl(Methods method)
		{
			string server = ServerUrl;
			// With no server set, a WebException without a response is thrown. request's handler
			// therefore maps it to ERROR_CONNECTION and clears LastConnected, just as for an
			// unreachable server.
			if (server == null)
				throw new WebException("no server address is set", WebExceptionStatus.NameResolutionFailure);
			return server + "/" + MethodPath(method);
		}

		/// <summary>The address of a method with its parameters in the query (and the ticket if asked).</summary>
		public static string MakeRequestString(Methods method, bool withTicket, params string[] prms)
		{
			// methodUrl can throw here when no server is set, and this helper does not catch it.
			var sb = new StringBuilder(methodUrl(method));
			string query = encodeForm(prms, withTicket);
			if (query.Length > 0)
				sb.Append('?').Append(query);
			return sb.ToString();
		}

		public static string GetProjectPageUrl(string projectId, ProjectPage page)
		{
			string server = ServerUrl;
			if (server == null)
				return null;
			// A null projectId gives an address ending in "/projects/".
			string url = server + "/projects/" + Uri.EscapeDataString(projectId ?? string.Empty);
			switch (page)
			{
				case ProjectPage.Team: return url + "/team";
				case ProjectPage.CreateReport: return url + "/reports/create";
				default: return url;
			}
		}

		static string encodeForm(string[] prms, bool withTicket)
		{
			var sb = new StringBuilder();
			if (prms != null)
			{
				// Values are read in name/value pairs, and a trailing odd name is dropped:
				// {"a","1","b"} encodes as "a=1". A null value becomes empty, but a null name
				// throws in EscapeDataString.
				for (int i = 0; i + 1 < prms.Length; i += 2)
				{
					if (sb.Length > 0) sb.Append('&');
					sb.Append(Uri.EscapeDataString(prms[i])).Append('=').Append(Uri.EscapeDataString(prms[i + 1] ?? string.Empty));
				}
			}
			var ticket = UserInfo.CurrentTicket;
			// The ticket goes last, and only when asked for and non-empty; request always asks for
			// it.
			if (withTicket && ticket != null && !string.IsNullOrEmpty(ticket.Value))
			{
				if (sb.Length > 0) sb.Append('&');
				sb.Append(TICKET_TAG).Append('=').Append(Uri.EscapeDataString(ticket.Value));
			}
			return sb.ToString();
		}

		static HttpWebRequest createRequest(string url, string httpMethod, int timeoutMs)
		{
			var request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = httpMethod;
			request.Timeout = timeoutMs;
			// ReadWriteTimeout bounds each read or write on the streams, so a long download fails
			// only when a single read stalls past timeoutMs.
			request.ReadWriteTimeout = timeoutMs;
			request.CookieContainer = cookies;
			request.UserAgent = "amazon.lib/" + API_Ver;
			// The proxy is chosen per request from the current proxySettings.
			FixMonoProxyBug(request);
			return request;
		}

		public static void clearCookies()
		{
			// Requests already built keep the old container.
			cookies = new CookieContainer();
		}

		//----- answers ---------------------------------------
		/// <summary>A server result code as a Result (an unknown code stays an error).</summary>
		public static Result convertResult(int code)
		{
			// Enum.IsDefined checks the number against Result's values, so a code the client has
			// no member for becomes UnknownServerError instead of an undefined enum value.
			if (Enum.IsDefined(typeof(Result), code))
				return (Result)code;
			return Result.UnknownServerError;
		}

		/// <summary>Reads a server answer: the JSON object, its "result" code and "message" text.</summary>
		public static JsonData ParseServerRespond(string uri, string contentType, string respond, out ResultInfo resInfo)
		{
			if (string.IsNullOrEmpty(respond))
			{
				// An empty body gives NoContent with null data.
				resInfo = new ResultInfo(Result.NoContent, uri);
				return null;
			}
			JsonData data;
			try
			{
				data = JsonMapper.ToObject(respond);
			}
			catch (Exception e)
			{
				// The result carries the URI, the content type and the raw body for logging.
				resInfo = new ResultInfo(Result.ParseError, string.Format("{0} ({1}): {2}", uri, contentType, respond), e);
				return null;
			}
			// A body with no "result" field stays OK. JSON that is not an object, such as an array
			// or a number, is also returned with OK.
			resInfo = new ResultInfo(Result.OK);
			if (data != null && data.IsObject)
			{
				int code;
				if (data.TryGetValue("result", out code))
					resInfo.res = convertResult(code);
				string message;
				if (data.TryGetValue("message", out message))
					resInfo.info = message;
			}
			// OnInvalidTicket fires on the requesting thread for every answer carrying that code,
			// including error-status bodies that request parses.
			if (resInfo.res == Result.Server_InvalidTicket)
			{
				var ev = OnInvalidTicket;
				if (ev != null) ev();
			}
			return data;
		}

		static ResultInfo fromException(Exception e)
		{
			var we = e as WebException;
			if (we == null)
				return new ResultInfo(Result.ExceptionError, e.Message, e);
			var response = we.Response as HttpWebResponse;
			if (response == null)
			{
				// No HTTP response means the server was not reached: a timeout becomes TIMEOUT and
				// anything else ERROR_CONNECTION. A non-web exception leaves LastConnected
				// unchanged.
				LastConnected = false;
				return new ResultInfo(we.Status == WebExceptionStatus.Timeout ? Result.TIMEOUT : Result.ERROR_CONNECTION, we.Message, we);
			}
			// Any HTTP status means the server answered. Statuses other than the four listed, such
			// as 500 or 502, become ERROR_SERVER, which the retry loops treat like a lost
			// connection.
			LastConnected = true;
			switch (response.StatusCode)
			{
				case HttpStatusCode.NotFound: return new ResultInfo(Result.Http_NotFound, we.Message, we);
				case HttpStatusCode.BadRequest: return new ResultInfo(Result.Http_BadRequest, we.Message, we);
				case HttpStatusCode.Forbidden: return new ResultInfo(Result.Http_Forbidden, we.Message, we);
				case HttpStatusCode.Unauthorized: return new ResultInfo(Result.Unauthorized, we.Message, we);
				default: return new ResultInfo(Result.ERROR_SERVER, we.Message, we);
			}
		}

		static string readAll(WebResponse response)
		{
			// Always decoded as UTF-8, whatever charset the response declares.
			using (var s = response.GetResponseStream())
			using (var reader = new StreamReader(s, Encoding.UTF8))
				return reader.ReadToEnd();
		}

		//----- requests ---------------------------------------
		/// <summary>Posts a method with its name/value parameters and files; returns the answer's JSON.</summary>
		public static JsonData Request(Methods method, List<MultipartFormDataItem> files, out ResultInfo resInfo, params string[] prms)
		{
			return request(method, files, TimeoutMs, out resInfo, prms);
		}

		static JsonData request(Methods method, List<MultipartFormDataItem> files, int timeoutMs, out ResultInfo resInfo, string[] prms)
		{
			string url = null;
			try
			{
				url = methodUrl(method);
				var request = createRequest(url, "POST", timeoutMs);
				// With files, the parameters and the ticket go as multipart fields; without them,
				// they go as a URL-encoded body.
				if (files != null && files.Count > 0)
					writeMultipart(request, files, prms);
				else
				{
					byte[] body = Encoding.UTF8.GetBytes(encodeForm(prms, true));
					request.ContentType = "application/x-www-form-urlencoded";
					request.ContentLength = body.Length;
					using (var s = request.GetRequestStream())
						s.Write(body, 0, body.Length);
				}
				using (var response = (HttpWebResponse)request.GetResponse())
				{
					// Set before parsing, so an answer that fails to parse still counts as
					// connected.
					LastConnected = true;
					return ParseServerRespond(url, response.ContentType, readAll(response), out resInfo);
				}
			}
			catch (WebException e)
			{
				resInfo = fromException(e);
				// An error status may still carry a JSON body, and it is parsed. A 403 whose body
				// reports Server_InvalidTicket, for example, ends with that code and raises
				// OnInvalidTicket.
				var response = e.Response;
				if (response != null)
				{
					string text = null;
					// If reading the error body fails, text stays null. That parses as NoContent,
					// and the HTTP-derived result is kept.
					try { text = readAll(response); } catch { }
					ResultInfo answerInfo;
					var data = ParseServerRespond(url, response.ContentType, text, out answerInfo);
					// The server's own code replaces the HTTP-derived one only when the body
					// parsed and reports something other than OK. The data is returned either way.
					if (data != null && answerInfo.res != Result.OK)
						resInfo = answerInfo;
					return data;
				}
				return null;
			}
			catch (Exception e)
			{
				// Non-web failures, such as a stream error while writing a multipart body, become
				// ExceptionError with null data.
				resInfo = fromException(e);
				return null;
			}
		}

		public static JsonData Request(Methods method, out ResultInfo resInfo, params string[] prms)
		{
			return Request(method, null, out resInfo, prms);
		}

		/// <summary>A request with its own timeout (ms).</summary>
		public static JsonData Request(Methods method, int timeoutMs, out ResultInfo resInfo, params string[] prms)
		{
			// A timeout of 0 or less falls back to TimeoutMs.
			return request(method, null, timeoutMs > 0 ? timeoutMs : TimeoutMs, out resInfo, prms);
		}

		public static JsonData Request(Methods method, out Result res, params string[] prms)
		{
			ResultInfo resInfo;
			var data = Request(method, null, out resInfo, prms);
			res = resInfo.res;
			return data;
		}

		/// <summary>Request on a worker thread; retried while the server cannot be reached. answer(result, json, completedSynchronously).</summary>
		public static void RequestTry(Methods method, List<MultipartFormDataItem> files, Action<ResultInfo, JsonData, bool> answer, params string[] prms)
		{
			ThreadPool.QueueUserWorkItem(_ =>
			{
				ResultInfo resInfo = null;
				JsonData data = null;
				// There is at least one attempt even if NumAttempts is 0 or negative. The last
				// attempt's result is reported even when it is still a connection error.
				for (int attempt = 0; attempt < Math.Max(1, NumAttempts); attempt++)
				{
					data = Request(method, files, out resInfo, prms);
					if (!isConnectionError(resInfo.res))
						break;
				}
				// Called on the pool thread, and the third argument is always false.
				if (answer != null)
					answer(resInfo, data, false);
			});
		}

		public static void RequestTry(Methods method, Action<ResultInfo, JsonData, bool> answer, params string[] prms)
		{
			RequestTry(method, null, answer, prms);
		}

		/// <summary>One request on a worker thread.</summary>
		public static void RequestAsync(Methods method, Action<ResultInfo, JsonData, bool> answer, params string[] prms)
		{
			ThreadPool.QueueUserWorkItem(_ =>
			{
				ResultInfo resInfo;
				var data = Request(method, null, out resInfo, prms);
				if (answer != null)
					answer(resInfo, data, false);
			});
		}

		static bool isConnectionError(Result res)
		{
			// ERROR_SERVER stands for any HTTP status that fromException does not list, so a 500
			// is retried along with an unreachable server.
			return res == Result.ERROR_CONNECTION || res == Result.TIMEOUT || res == Result.ERROR_SERVER;
		}

		/// <summary>Runs a request function again while the server answers with an internal error (HTTP 500).</summary>
		public static ResultInfo TryWithHandle500(Func<ResultInfo> func, string name)
		{
			ResultInfo res = null;
			for (int attempt = 0; attempt < Math.Max(1, NumAttempts); attempt++)
			{
				try
				{
					// A thrown exception is turned into a result instead of escaping, so a thrown
					// 500 is retried like a returned one.
					res = func();
				}
				catch (Exception e)
				{
					res = fromException(e);
				}
				// A null result ends the loop and becomes ErrorUnknown carrying name.
				if (res == null || res.res != Result.ERROR_SERVER)
					break;
			}
			return res ?? new ResultInfo(Result.ErrorUnknown, name);
		}

		//----- multipart ---------------------------------------
		public class MultipartFormDataItem
		{
			public string name;
			public string filename;
			public string content_type;
			/// <summary>byte[] or Stream.</summary>
			public object content;
		}

		static void writeMultipart(HttpWebRequest request, List<MultipartFormDataItem> files, string[] prms)
		{
			// The boundary is the current UTC tick count in hex, so each request gets its own.
			string boundary = "----amazonlib" + DateTime.UtcNow.Ticks.ToString("x");
			request.ContentType = "multipart/form-data; boundary=" + boundary;
			request.SendChunked = false;
			// The whole body is built in memory first so ContentLength can be set before anything
			// is sent. That keeps every file's bytes in memory at once.
			using (var body = new MemoryStream())
			{
				Action<string> text = s => { var b = Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); };
				var fields = new List<string>(prms ?? new string[0]);
				var ticket = UserInfo.CurrentTicket;
				// Unlike encodeForm, which needs withTicket, the ticket is added here whenever one
				// exists.
				if (ticket != null && !string.IsNullOrEmpty(ticket.Value))
				{
					fields.Add(TICKET_TAG);
					fields.Add(ticket.Value);
				}
				// Pairs are read as in encodeForm, but names and values are written as they are,
				// without escaping.
				for (int i = 0; i + 1 < fields.Count; i += 2)
					text(string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, fields[i], fields[i + 1]));
				foreach (var f in files)
				{
					text(string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n",
						boundary, f.name, f.filename, f.content_type ?? "application/octet-stream"));
					// Content that is neither a byte[] nor a Stream writes a part with headers and
					// an empty body.
					var bytes = f.content as byte[];
					var stream = f.content as Stream;
					if (bytes != null)
						body.Write(bytes, 0, bytes.Length);
					else if (stream != null)
					{
						// A seekable stream is rewound, so a reused item sends from its start. A
						// non-seekable stream sends only what is left in it.
						if (stream.CanSeek) stream.Position = 0;
						stream.CopyTo(body);
					}
					text("\r\n");
				}
				text("--" + boundary + "--\r\n");
				request.ContentLength = body.Length;
				using (var s = request.GetRequestStream())
					body.WriteTo(s);
			}
		}

		//----- parameters ---------------------------------------
		/// <summary>name, value, name, value... for a request.</summary>
		public class RequestParams : IEnumerable<string>
		{
			/// <summary>
			/// Add takes a flat sequence, so Add("a","1","b","2") makes two pairs. Get returns a
			/// copy that can be passed as prms.
			/// </summary>
			readonly List<string> items = new List<string>();

			public void Add(params string[] values)
			{
				items.AddRange(values);
			}

			public string[] Get()
			{
				return items.ToArray();
			}

			public IEnumerator<string> GetEnumerator()
			{
				return items.GetEnumerator();
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return items.GetEnumerator();
			}
		}

		//----- downloads ---------------------------------------
		/// <summary>Copies what an address serves into a stream.</summary>
		public static Result downloadStream(string url, Stream output)
		{
			try
			{
				// These stream overloads always use TimeoutMs, and on success they leave
				// LastConnected unchanged.
				var request = createRequest(url, "GET", TimeoutMs);
				using (var response = request.GetResponse())
				using (var s = response.GetResponseStream())
				{
					s.CopyTo(output);
					return Result.OK;
				}
			}
			catch (Exception e)
			{
				// Only the Result code comes back, but fromException may still update
				// LastConnected.
				return fromException(e).res;
			}
		}

		/// <summary>Copies what an address serves into a stream, with the response headers into metadata (if given) and progress to 1 when done.</summary>
		public static Result downloadStream(string url, Stream output, NameValueCollection metadata, BelbevikProgressArgs progress)
		{
			try
			{
				var request = createRequest(url, "GET", TimeoutMs);
				using (var response = request.GetResponse())
				using (var s = response.GetResponseStream())
				{
					// The headers are added to whatever metadata already holds; nothing is
					// cleared.
					if (metadata != null) metadata.Add(response.Headers);
					s.CopyTo(output);
				}
				// Progress is set only on success; a failure leaves it where it was.
				if (progress != null) progress.SetValue(1f);
				return Result.OK;
			}
			catch (Exception e)
			{
				return fromException(e).res;
			}
		}

		/// <summary>Downloads an address into a file on a worker thread, retried; answer(result, response headers, completedSynchronously).</summary>
		public static void DownloadFileTry(string url, string outputFileName, int timeoutMs, Action<ResultInfo, NameValueCollection, bool> answer)
		{
			ThreadPool.QueueUserWorkItem(_ =>
			{
				ResultInfo resInfo = null;
				NameValueCollection headers = null;
				// The same retry loop as RequestTry, with timeoutMs passed on as given.
				for (int attempt = 0; attempt < Math.Max(1, NumAttempts); attempt++)
				{
					resInfo = downloadFile(url, outputFileName, timeoutMs, out headers);
					if (!isConnectionError(resInfo.res))
						break;
				}
				if (answer != null)
					answer(resInfo, headers, false);
			});
		}

		public static void DownloadFileTry(string url, string outputFileName, Action<ResultInfo, NameValueCollection, bool> answer)
		{
			DownloadFileTry(url, outputFileName, TimeoutMs, answer);
		}

		static ResultInfo downloadFile(string url, string outputFileName, int timeoutMs, out NameValueCollection headers)
		{
			headers = null;
			// Writing to the ".part" file and moving it into place at the end means a
			// half-downloaded file never sits at outputFileName.
			string tmp = outputFileName + ".part";
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputFileName)));	// a synced copy's documents folder comes with its first file
				var request = createRequest(url, "GET", timeoutMs);
				using (var response = request.GetResponse())
				{
					LastConnected = true;
					// Copied into a new collection so the headers stay readable after the response
					// is disposed.
					headers = new NameValueCollection(response.Headers);
					using (var s = response.GetResponseStream())
					using (var f = File.Create(tmp))
						s.CopyTo(f);
				}
				// File.Move will not overwrite, so the old file is deleted first. Between the two
				// steps no file exists at outputFileName.
				if (File.Exists(outputFileName))
					File.Delete(outputFileName);
				File.Move(tmp, outputFileName);
				return new ResultInfo(Result.OK);
			}
			catch (Exception e)
			{
				// Errors while cleaning up are swallowed so the original failure is what gets
				// returned.
				try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
				return fromException(e);
			}
		}

		//----- download cache ---------------------------------------
		static string cachedDownloadFolder;

		public static void SetCachedDownloadFolder(string folder)
		{
			cachedDownloadFolder = folder;
		}

		static string cachePathOf(string url)
		{
			// Without SetCachedDownloadFolder, the cache lives under the system temp folder.
			string folder = cachedDownloadFolder ?? Path.Combine(Path.GetTempPath(), "amazon.lib.cache");
			string ext = Path.GetExtension(new Uri(url).AbsolutePath);
			string name;
			// The 20-byte SHA-1 of the UTF-8 url becomes 40 lowercase hex characters. The same url
			// always maps to the same file, and urls that differ only in the query get different
			// files.
			using (var sha = System.Security.Cryptography.SHA1.Create())
				name = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "").ToLowerInvariant();
			return Path.Combine(folder, name + ext);
		}

		/// <summary>The local file a downloaded address is kept in, or null if it is not cached yet (or always, if mustExist is false).</summary>
		public static string CacheDowloadedUrl(string url, bool mustExist)
		{
			if (string.IsNullOrEmpty(url))
				return null;
			string path = cachePathOf(url);
			// With mustExist false, the path is returned whether or not the file is there.
			return !mustExist || File.Exists(path) ? path : null;
		}

		/// <summary>Gives the cached copy of an address, downloading it first if it is not there. answer(result, local path).</summary>
		public static void RequestCachedDowloadUrl(string url, Action<Result, string> answer, bool mainThread = true)
		{
			if (string.IsNullOrEmpty(url))
			{
				if (answer != null) answer(Result.InvalidArgument, null);
				return;
			}
			string path = cachePathOf(url);
			// A hit answers synchronously on the calling thread whatever mainThread says; only a
			// download's answer is posted to MainThreadActions.
			if (File.Exists(path))
			{
				if (answer != null) answer(Result.OK, path);
				return;
			}
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			DownloadFileTry(url, path, (resInfo, headers, sync) =>
			{
				if (answer == null) return;
				string p = resInfo.IsOk ? path : null;
				if (mainThread) MainThreadActions.Add(() => answer(resInfo.res, p));
				else answer(resInfo.res, p);
			});
		}

		//----- connection ---------------------------------------
		/// <summary>Checks that the server answers (its own answer: a success; an error status, e.g. a proxy's, does not count).</summary>
		public static bool IsConnected()
		{
			string server = ServerUrl;
			if (server == null)
			{
				LastConnected = false;
				return false;
			}
			// Uses a fixed 5-second GET of the server root. The result is written to LastConnected
			// directly, replacing whatever fromException set.
			LastConnected = checkUrl(server, 5000);
			return LastConnected;
		}

		static bool checkUrl(string url, int timeoutMs)
		{
			try
			{
				var request = createRequest(url, "GET", timeoutMs);
				// The response is disposed at once and its body is never read.
				using (request.GetResponse())
					return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>Checks on a worker thread whether an address is a server that answers; answer(valid, url).</summary>
		public static void CheckServerUrl(string url, Action<bool, string> answer, int timeoutMs, bool callOnWorker)
		{
			ThreadPool.QueueUserWorkItem(_ =>
			{
				bool ok = false;
				try
				{
					// Only absolute, well-formed urls are tried. A trailing slash is trimmed for
					// the check, but the answer gets the url as it was passed.
					ok = !string.IsNullOrEmpty(url) && Uri.IsWellFormedUriString(url, UriKind.Absolute) && checkUrl(url.TrimEnd('/'), timeoutMs);
				}
				catch (Exception) { }
				if (answer == null) return;
				// With callOnWorker true the answer runs on the pool thread; otherwise it is
				// posted through MainThreadActions.
				if (callOnWorker) answer(ok, url);
				else MainThreadActions.Add(() => answer(ok, url));
			});
		}

		/// <summary>
		/// Listeners may be added from any thread; the list lock is shared with
		/// NotifyBackgroundListeners.
		/// </summary>
		public static void AddBackgroundListener(Func<bool> listener)
		{
			lock (backgroundListeners)
				backgroundListeners.Add(listener);
		}

		/// <summary>Asks the background listeners (false from one: it wants to be removed).</summary>
		internal static void NotifyBackgroundListeners()
		{
			// Every listener runs under the list lock on the caller's thread, and one that returns
			// false is removed in the same pass.
			lock (backgroundListeners)
				backgroundListeners.RemoveAll(l => !l());
		}
	}

	public static partial class Web
	{
		/// <summary>The usage statistics events of the web API.</summary>
		public static class Stats
		{
			/// <summary>Sends events (JSON) in the current statistics session.</summary>
			public static ResultInfo TrackEvent(JsonData events)
			{
				ResultInfo res;
				// A null session id is sent as an empty string. events is serialized with ToJson,
				// so it must not be null.
				Request(Methods.stats, out res, "action", "track", "session", v2.RevisionControl.SessionId ?? string.Empty, "data", events.ToJson());
				return res;
			}
		}
	}

	/// <summary>The proxy the web requests go through.</summary>
	public class ProxySetting
	{
		public bool IsOn;
		public string host;
		public int port;
		public string UserName;
		public string Password;

		public bool IsValid
		{
			// IsOn is kept separately; FixMonoProxyBug needs both IsOn and IsValid before it uses
			// the proxy.
			get { return !string.IsNullOrEmpty(host) && port > 0 && port < 65536; }
		}
	}
}
