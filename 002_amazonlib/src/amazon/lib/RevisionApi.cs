/*
 * Gathers static helpers for crash reporting, viewer export and fetching project content.
 * CrashInfo trims editor logs into report bodies and sends error reports asynchronously. Each
 * report id the server returns is stored in a JSON file under the common application data folder,
 * and those ids are later polled for feedback. Export copies viewer files, project data and the
 * marker cache into a temporary folder, patches the viewer config, then runs an external packer.
 * Content requests answer at once when every needed file is already on disk; otherwise they hand a
 * download list to a BelbevikProject, and any other project type gets an error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Text;
using System.Xml.Serialization;
using System.Linq;
using System.Diagnostics;

using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.Util;
using Amazon.S3.Util;

using vib;
using Amazon.S3.Internal;
using Amazon.Runtime;

using amazon.lib.v2;
using System.IO;
using System.Threading;
using DorviLin;

using LitJson;
using amazon.lib.db;

using ICSharpCode.SharpZipLib.Zip;
using vim;

using System.Collections.Concurrent;

namespace amazon.lib
{
	public static partial class RevisionControl
	{
		/// <summary>
		/// Shared static instance, so report state held in its fields carries over between reports.
		/// </summary>
		static public RevisionControl.CrashInfo crashInfo = new RevisionControl.CrashInfo();
		public class CrashInfo
		{
			public DateTime? lastReportSendTime = null;
			public bool SendEditorLog { get; set; }
			public int lastSendedEditorPos;
			public int lastSendedJournalLine;

			/// <summary>
			/// When fullLog is longer than maxLogSize, body gets the first header_size characters,
			/// a dotted marker and a blank line, then the last maxLogSize - header_size characters.
			/// Example: length 10000, maxLogSize 4096, header_size 1024 gives use = 10000 - 3072 =
			/// 6928, so the tail is characters 6928 to 9999. The split assumes maxLogSize is at
			/// least header_size. Shorter logs are appended whole.
			/// </summary>
			public static void TrimText( StringBuilder fullLog, StringBuilder body, int maxLogSize, int header_size = 1 * 1024 )
			{
				if( fullLog.Length > maxLogSize )
				{
					body.Append( fullLog.ToString( 0, header_size ) );
					body.AppendLine( "........." );
					body.AppendLine();
					int use = fullLog.Length - ( maxLogSize - header_size );
					body.Append( fullLog.ToString( use, fullLog.Length - use ) );
				}
				else
				{
					body.Append( fullLog );
				}
			}

			/// <summary>
			/// Reads the log from startPos to its end, appends it trimmed to body, and returns the
			/// offset the next call should start from. That offset is startPos plus the number of
			/// characters read. On any exception it logs a warning and returns 0, so the next read
			/// restarts at the beginning.
			/// </summary>
			public static int logAppendFile( string path, int startPos, StringBuilder body, int maxLogSize )
			{
				try
				{
					// FileShare.ReadWrite lets the log be opened while another process still holds
					// it open for writing.
					using( FileStream fs = File.Open( path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
					{
						StreamReader reader = new StreamReader( fs );

						body.AppendLine( "\nEditor log:\n" );
						// A leading ellipsis marks that earlier parts of the log were left out
						// because a previous read covered them.
						if( startPos > 0 )
						{
							body.AppendLine( "......" );
						}
						// The position is set before the reader's first read, so its buffer fills
						// from startPos.
						fs.Position = startPos;
						StringBuilder fullLog = new StringBuilder( reader.ReadToEnd() );
						TrimText( fullLog, body, maxLogSize );
						return startPos + fullLog.Length;
					}
				}
				catch( System.Exception ex )
				{
					Log.Write( "WARN : logAppendFile : [{0}]", ex.Message );
				}
				return 0;
			}

			/// <summary>
			/// Both CheckCrashreportAnswer and AddCrashreportRequest use this same file, so they
			/// share one list of pending report ids.
			/// </summary>
			public static string GetCrashReportReqFileName()
			{
				string commonAppDataRoot = Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData );

				string commonAppDataPath = System.IO.Path.Combine( commonAppDataRoot, HostApp.AppName );

				string path = System.IO.Path.Combine( commonAppDataPath, @"crash_req.txt" );
				return path;
			}

			/// <summary>
			/// Returns null for enterprise hosts, when the file is missing or holds no "ids" key,
			/// or when the server request fails. Returns an empty string for an empty file.
			/// Otherwise it returns every feedback note received, one per line, and may rewrite the
			/// pending-id file.
			/// </summary>
			public static string CheckCrashreportAnswer()
			{
				if( HostApp.IsEnterprise )
				{
					return null;
				}

				string answer = null;
				// The status returned by Try is discarded; the caller sees only what the lambda
				// stored in answer.
				Try( () =>
				{
					string path = GetCrashReportReqFileName();

					if( !File.Exists( path ) )
						return Result.RESULT_OK;

					JsonData jObj;

					JsonData jArr = null;
					using( StreamReader reader = new StreamReader( path ) )
					{
						string txt = reader.ReadToEnd();
						// An empty file yields "" rather than null, so callers can tell it apart
						// from a missing file.
						if( txt.Length == 0 )
						{
							answer = "";
							return Result.RESULT_OK;
						}
						JsonData jReq = JsonMapper.ToObject( txt );
						if( jReq.TryGetValue( "ids", out jObj ) )
						{
							Result resp;
							// Sends the stored id array to the batch feedback method. On failure
							// the lambda returns before answer is set, and the file is left
							// unchanged.
							jArr = Web.Request( Web.Methods.statisticsCrashFeedbackBatch, out resp, "ids", jObj.ToJson() );
							if( resp != Result.RESULT_OK )
							{
								return resp;
							}
						}
						else
						{
							return Result.RESULT_OK;
						}
					}

					JsonData ids = new JsonData();

					StringBuilder sb = new StringBuilder();
					string date;
					// Items with feedback add their notes to the answer. Items without feedback
					// stay pending unless their created date parses and is more than 14 days old,
					// in which case they are dropped. Items with no parseable date are kept.
					foreach( JsonData jItem in jArr )
					{
						string notes;
						if( !jItem.TryGetValue( "feedback", out notes ) || string.IsNullOrEmpty( notes ) )
						{
							DateTime dt;
							if( jItem.TryGetValue( "created", out date ) && DateTime.TryParse( date, out dt ) )
							{
								TimeSpan ts = DateTime.UtcNow - dt;
								if( ts.TotalDays > 14 )
								{
									continue;
								}
							}
							JsonData jId;
							if( jItem.TryGetValue( "id", out jId ) )
							{
								ids.Add( (int) jId );
							}
						}
						else
						{
							sb.AppendLine( notes );
						}
					}

					// The file is rewritten only when the pending set shrank or is empty. Example:
					// 3 ids sent, 1 answered, 2 still pending gives counts 3 and 2, so the file is
					// rewritten with 2 ids. If all 3 are still pending, the counts match and the
					// file is left alone. The IsArray check covers the case where nothing was
					// added.
					if( !ids.IsArray || ( jObj.Count != ids.Count ) || ( ids.Count == 0 ) )
					{
						try
						{
							JsonData req = new JsonData();
							// The ids key is set only when some ids remain. The file is written
							// when the serialized text is non-empty and deleted otherwise.
							if( ids.IsArray && ( ids.Count > 0 ) )
							{
								req[ "ids" ] = ids;
							}
							string txt = req.ToJson();
							if( txt.Length != 0 )
							{
								using( StreamWriter writer = new StreamWriter( path ) )
								{
									writer.Write( txt );
									writer.Close();
								}
							}
							else
							{
								if( File.Exists( path ) )
									File.Delete( path );
							}
						}
						catch
						{
						}
					}
					answer = sb.ToString();
					return Result.RESULT_OK;
				}, "CheckCrashreportAnswer" );
				return answer;
			}

			/// <summary>
			/// Under a lock, reads the existing JSON object, appends sID as an integer to its "ids"
			/// array and writes the object back. Any other keys in the object are kept. A
			/// non-numeric sID adds nothing, but the file is still rewritten.
			/// </summary>
			private static void AddCrashreportRequest( string sID )
			{
				// Serializes callbacks from concurrent ErrorReport calls in this process, so
				// read-modify-write cycles on the file do not overlap.
				lock( crashreportRequestLock )
				{
					JsonData jObj, jArr = null;
					string path = GetCrashReportReqFileName();

					if( File.Exists( path ) )
					{
						using( StreamReader reader = new StreamReader( path ) )
						{
							string txt = reader.ReadToEnd();
							jObj = JsonMapper.ToObject( txt );
							jObj.TryGetValue( "ids", out jArr );
						}
					}
					else
						jObj = new JsonData();

					if( jArr == null )
						jArr = new JsonData();

					int id;
					if( int.TryParse( sID, out id ) )
					{
						jArr.Add( id );
					}
					try
					{
						using( StreamWriter writer = new StreamWriter( path ) )
						{
							jObj[ "ids" ] = jArr;
							writer.Write( jObj.ToJson() );
							writer.Close();
						}
					}
					catch
					{
					}
				}
			}

			private static object crashreportRequestLock = new object();
			/// <summary>
			/// Builds an alternating key/value argument list: subject, session_id only when a
			/// session exists, the body as the dump and a fixed placeholder as the log. The request
			/// runs asynchronously, so Ok means it was queued, not delivered. ErrorMessage is
			/// captured on entry and restored before returning, so the value the caller sees is
			/// unchanged by the send attempt.
			/// </summary>
			public static ResultInfo ErrorReport( string subject, string body )
			{
				string savedErrorMessage = RevisionControl.ErrorMessage;
				ResultInfo resultInfo;
				try
				{
					List<string> strs = new List<string>();
					strs.Add( "subject" );
					strs.Add( subject );
					if( !string.IsNullOrEmpty( amazon.lib.v2.RevisionControl.SessionId ) )
					{
						strs.Add( "session_id" );
						strs.Add( amazon.lib.v2.RevisionControl.SessionId );
					}
					strs.Add( "dump" );
					strs.Add( body );
					strs.Add( "log" );
					strs.Add( "empty string" );
					// The server id from the reply is stored so CheckCrashreportAnswer can later
					// ask whether feedback exists for it.
					Web.RequestAsync( Web.Methods.errorReport, ( ResultInfo resInfo, JsonData jData, bool CompletedSynchronously ) =>
					{
						string sID;
						if( jData != null && jData.TryGetValue( "id", out sID ) )
							AddCrashreportRequest( sID );
					}, strs.ToArray() );

					resultInfo = ResultInfo.Ok;
				}
				catch( System.Exception ex )
				{
					resultInfo = new ResultInfo( Result.RESULT_ERROR, ex.Message );
				}
				RevisionControl.ErrorMessage = savedErrorMessage;
				return resultInfo;
			}
		}

		/// <summary>
		/// Carries no data; callers can recognise a user cancel through the IUserCancelException
		/// interface.
		/// </summary>
		public class UserCancelException : System.Exception, IUserCancelException
		{
			public UserCancelException()
			{
			}
		}

		/// <summary>
		/// Wrapping a section in a using block resets ScoreCounter when the block exits, including
		/// on an exception.
		/// </summary>
		private class ResetScoreCounter : IDisposable
		{
			public void Dispose()
			{
				ScoreCounter.Reset();
			}
		}

		/// <summary>
		/// Shared by all callers; ErrorReport saves it and restores it around its work.
		/// </summary>
		public static string ErrorMessage = string.Empty;
		private static string stackTrace = string.Empty;
		internal static object createTicketLock = new object();

		private static object updateUserCapsInfoLock = new object();

		private static string[] userEditFields = (new string[] { "firstname", "lastname", "email", "password", "receiveemails" });

		private static object dirCreateLock = new object();

		/// <summary>
		/// Orders entries by the name ProjectFile.ExtractName returns, using culture-sensitive
		/// string comparison, rather than by the full strings.
		/// </summary>
		internal class VimItemCompare : IComparer<string>
		{
			public VimItemCompare()
			{
			}

			public int Compare( string x, string y )
			{
				return string.Compare( ProjectFile.ExtractName( x ), ProjectFile.ExtractName( y ) );
			}
		}

		private static List<vib.Project.MiscFileItem> screenshots = new List<vib.Project.MiscFileItem>();

		private static List<vib.Project.MiscFileItem> tracks = new List<vib.Project.MiscFileItem>();

		private static List<vib.Project.MiscFileItem> sheets = new List<vib.Project.MiscFileItem>();

		private static List<vib.Project.MiscFileItem> views = new List<vib.Project.MiscFileItem>();

		private static RevisionControl.Worker[] MiscFilesList_workers = new RevisionControl.Worker[ 8 ];

		/// <summary>
		/// One key can hold several callbacks, so several waiters can each receive a stream for the
		/// same key.
		/// </summary>
		private static Dictionary<ulong, List<Action<Stream>>> requestsTile = new Dictionary<ulong, List<Action<Stream>>>();

		private static List<RevisionControl.ProjectItem> projectsList = new List<RevisionControl.ProjectItem>();

		private static RevisionControl.Worker projectsList_worker = null;

		private static List<RevisionControl.UserInvite> userInvites = new List<RevisionControl.UserInvite>();
		public class UserDataInfo
		{
			public string email = null;
			public string firstname = null;
			public string lastname = null;
			public string avatar = null;
			public bool receiveemails = false;
			public bool is_employee = false;
			public bool pending = false;
		}

		/// <summary>
		/// Declared as the WorkersManager type but created as a WorkersQueue.
		/// </summary>
		public static RevisionControl.WorkersManager workersQueue = new RevisionControl.WorkersQueue();


		/// <summary>
		/// Locates the viewer and editor through registry values and builds a temporary folder
		/// holding the viewer, the project and its marker cache. It patches the viewer config, then
		/// runs the packer to write exePath. Each stage returns its own error result as soon as it
		/// fails.
		/// </summary>
		public static ResultInfo Prj4_ExportToEXE( ProjectReference projectReference, string exePath, ProgressAsyncInterface progressAsync )
		{
			string viewer_path = null;
			string editor_path = null;
			string tmp_folder = null;

			try
			{
				viewer_path = DorviLin.Utils.RegGetString( DorviLin.Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Revizto4\Viewer", "Location" );
				if( string.IsNullOrEmpty( viewer_path ) )
					return new ResultInfo( Result.RESULT_ERROR, "Viewer not found" );

				// The registry value is treated as a file path, and only its folder is kept.
				viewer_path = Path.GetDirectoryName( viewer_path );

				editor_path = DorviLin.Utils.RegGetString( DorviLin.Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Revizto4\Editor", "Location" );
				if( string.IsNullOrEmpty( editor_path ) )
					return new ResultInfo( Result.RESULT_ERROR, "Editor not found" );

				editor_path = Path.Combine( Path.GetDirectoryName( editor_path ), "tools" );

				// GetTempFileName creates a unique empty file. Deleting it and creating a
				// directory under the same name yields a unique temporary folder.
				tmp_folder = Path.GetTempFileName();
				File.Delete( tmp_folder );
				Directory.CreateDirectory( tmp_folder );

				{
					ResultInfo res;

					// The viewer tree is copied first, so the project and cache copies below land
					// inside its StreamingAssets folder.
					string dest_dir = Path.Combine( tmp_folder, "ReviztoViewer_data\\StreamingAssets" );
					res = vib.Utils.DirectoryCopy( viewer_path, tmp_folder, true, null );

					if( !res.IsOk )
						return res;

					res = vib.Utils.DirectoryCopy( Path.Combine( vib.Utils.GlobalConfig.WorkingFolder, projectReference.FolderName ), Path.Combine( dest_dir, "Project" ), true, null );

					if( !res.IsOk )
						return res;

					{
						// The marker cache is copied only when this project has one; its absence
						// is not an error.
						var cache_folder = Path.Combine( MarkerAPI.Cache.FolderStorage.folder_path, projectReference.FolderName );
						if( Directory.Exists( cache_folder ) )
						{
							res = vib.Utils.DirectoryCopy( cache_folder, Path.Combine( dest_dir, ".markers_cache\\Project" ), true, null );
							if( !res.IsOk )
								return res;
						}
					}
					{
						// Patches by exact text replacement: an empty ProjectToOpen is pointed at
						// Project.vimproj under ${CachePath}, and IsBinaryConsolidated is switched
						// from false to true. If the exact text is absent, the replacement
						// silently changes nothing.
						var configPath = Path.Combine( tmp_folder, "ReviztoViewer_data\\StreamingAssets\\viewer.config" );
						string text = string.Empty;
						using( var sr = new StreamReader( configPath ) )
						{
							text = sr.ReadToEnd();
						}

						var new_text = text.Replace( @"<parameter name=""ProjectToOpen""></parameter>", @"<parameter name=""ProjectToOpen"">${CachePath}/Project.vimproj</parameter>" );
						new_text = new_text.Replace( @"<parameter name=""IsBinaryConsolidated"">false</parameter>", @"<parameter name=""IsBinaryConsolidated"">true</parameter>" );
						File.WriteAllText( configPath, new_text );
					}
				}
			}
			catch( Exception ex )
			{
				Log.Write( ex.ToString() );
				return new ResultInfo( Result.RESULT_UNKNOWN_ERROR, null, ex );
			}

			try
			{
				// Tells the packer which module to embed, the archive to write, the folder to add,
				// to apply no compression and which executable to start on launch.
				string arguments = @"-sfx_module """ + Path.Combine( editor_path, "sfx_core.exe" )
					+ @""" -target_arhive """ + exePath
						+ @""" -add_to_arc """ + tmp_folder
							+ @""" -compress none -autorun ReviztoViewer.exe -build_arc";

				var process = Process.Start(
					new ProcessStartInfo()
					{
						Arguments = arguments,
						FileName = Path.Combine( editor_path, "sfx_packer.exe" ),
						WindowStyle = ProcessWindowStyle.Hidden,
						CreateNoWindow = true
					} );
				{
					// Blocks until the packer exits; any nonzero exit code becomes an error
					// result.
					process.WaitForExit();
					int exitCode = process.ExitCode;
					process.Close();

					if( exitCode != 0 )
						return new ResultInfo( Result.RESULT_ERROR, "error create archive" );
				}
			}
			catch( Exception ex )
			{
				Log.Write( ex.ToString() );
				return new ResultInfo( Result.RESULT_ERROR, null, ex );
			}

			try
			{
				// A failure to delete the temporary folder is ignored, and the export still
				// reports success.
				Directory.Delete( tmp_folder, true );
			}
			catch
			{
			}
			return ResultInfo.Ok;
		}

		/// <summary>
		/// Runs the export on a thread-pool thread. When answerInMainThread is set, the answer is
		/// queued on MainThreadActions; otherwise it is called on the pool thread. With a null
		/// answer the export still runs, but nothing is reported.
		/// </summary>
		public static void Prj4_RequestExportToEXE( ProjectReference projectReference, string exePath, Action<ResultInfo> answer,
			ProgressAsyncInterface progressAsync, bool answerInMainThread = true )
		{
			Action<ResultInfo> ans = ( ResultInfo res ) =>
			{
				if( answer != null )
				{
					Action action = null;
					if( answerInMainThread )
					{
						if( action == null )
							action = () => answer( res );

						MainThreadActions.Add( action );
					}
					else
						answer( res );
				}
			};
			ThreadPool.QueueUserWorkItem( new WaitCallback( ( object _state ) =>
			{
				try
				{
					var res = Prj4_ExportToEXE( projectReference, exePath, progressAsync );
					if( res.IsOk )
					{
						if( progressAsync != null )
						{
							// A cancel request that arrives during a successful export deletes the
							// written file, yet the Ok result is still passed on.
							if( progressAsync.isCancelRequest() )
							{
								try { File.Delete( exePath ); }
								catch { }
							}
						}
					}
					ans( res );
				}
				catch( System.Exception ex )
				{
					// Exceptions from the export are turned into an error result rather than
					// escaping the pool thread.
					ans( new ResultInfo( Result.RESULT_ERROR, null, ex ) );
				}
			} ) );
		}

		/// <summary>
		/// A null answer means no work at all. If the content is already on disk, the answer comes
		/// synchronously with its path. A BelbevikProject handles the download and answers itself;
		/// any other project type gets an error and a null path.
		/// </summary>
		public static void Prj4_RequestContent( vib.Project.IContent content, vib.Project.ContentSubtype subtype, Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1 )
		{
			if( answer == null )
				return;

			if( content.IsLocalExist( subtype ) )
			{
				string local_path = content.FullLocalPath( subtype );

				answer( ResultInfo.Ok, local_path );
				return;
			}
			else
			{
				if( content.project as BelbevikProject != null )
				{
					( content.project as BelbevikProject ).RequestContent( content, subtype, answer, progress, numAttemps, priority );
					return;
				}
			}
			answer( new ResultInfo( Result.RESULT_ERROR ), null );
		}
		/// <summary>
		/// An empty slot is an error. Otherwise the method tries the indexed local path, then a
		/// second lookup, before delegating the download.
		/// </summary>
		public static void Prj4_RequestContentByIndex( vib.Project.IContent content, int indx, Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1 )
		{
			if( answer == null )
				return;

			if( content.IsEmpty( indx ) )
			{
				answer( new ResultInfo( Result.RESULT_ERROR ), null );
				return;
			}
			else
			{
				if( content.IsLocalExistByIndex( indx ) )
				{
					string local_path = content.FullLocalPathByIndex( indx );

					answer( new ResultInfo( Result.RESULT_OK ), local_path );
					return;
				}
			}

			{
				{//1.6.0
					// Second local lookup, through the overload taking an extra string argument,
					// which is passed empty.
					if( content.IsLocalExistByIndex( indx, "" ) )
					{
						string local_path = content.FullLocalPathByIndex( indx, "" );
						answer( new ResultInfo( Result.RESULT_OK ), local_path );
						return;
					}
				}
			}

			if( content.project as BelbevikProject != null )
			{
				( content.project as BelbevikProject ).RequestContent( content, indx, answer, progress, numAttemps, priority );
				return;
			}
			answer( new ResultInfo( Result.RESULT_ERROR ), null );
		}

		/// <summary>
		/// Delegates entirely to the project; any other project type gets an error at once.
		/// </summary>
		public static void Prj4_RequestAllContent( vib.Project prj, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1 )
		{
			if( answer == null )
				return;

			if( prj as BelbevikProject != null )
			{
				( prj as BelbevikProject ).RequestAllContent( answer, progress, numAttemps, priority );
				return;
			}
			answer( new ResultInfo( Result.RESULT_ERROR ) );
		}

		/// <summary>
		/// Builds the eight content kinds a viewer scene needs, drops the texture sets this runtime
		/// cannot use, and answers Ok if every remaining non-empty slot is already local. Otherwise
		/// it downloads the missing files through the BelbevikProject.
		/// </summary>
		public static void Prj4_RequestViewerScene( vib.Project prj, Action<ResultInfo> answer, vib.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1 )
		{
			if( answer == null )
				return;

			if( !prj.Prj4_IsExistViewerScene() )
			{
				answer( new ResultInfo( Result.RESULT_ERROR, "viewer scene not exist" ) );
				return;
			}
			var arrContent =
				new vib.Project.IContent[] {
					prj.GetContent(vib.db.ContentType.SOURCE),
					prj.GetContent(vib.db.ContentType.ORIGINAL_FILES),
					prj.GetContent(vib.db.ContentType.BIN_CONSOLIDATED),
					prj.GetContent(vib.db.ContentType.QUICK),
					prj.GetContent(vib.db.ContentType.PROD),
					prj.GetContent(vib.db.ContentType.MISC_PLAN),
					prj.GetContent(vib.db.ContentType.MISC_TEX_PVR),
					prj.GetContent(vib.db.ContentType.MISC_TEX_ETC)
				};

			{
				// On Windows both compressed texture sets are allowed; elsewhere only the set
				// matching the native texture format is.
				bool can_etc = UnityHelper.Runtime == Runtime.Windows || UnityHelper.nativeTextureFormat == NativeTextureFormat.ETC2;
				bool can_pvr = UnityHelper.Runtime == Runtime.Windows || UnityHelper.nativeTextureFormat == NativeTextureFormat.PVR;

				// Disallowed sets are nulled, and the plan content at index 5 is dropped once a
				// PVR or ETC set will be used. Example: a non-Windows runtime with native ETC2 and
				// ETC content present nulls index 6, keeps index 7, clears any_tex and so nulls
				// index 5.
				bool any_tex = true;
				if( can_pvr )
				{
					if( arrContent[ 6 ] == null )
						can_pvr = false;
					else
						any_tex = false;
				}
				else
					arrContent[ 6 ] = null;

				if( can_etc )
				{
					if( arrContent[ 7 ] == null )
						can_etc = false;
					else
						any_tex = false;
				}
				else
					arrContent[ 7 ] = null;

				if( !any_tex )
					arrContent[ 5 ] = null;
			}

			{
				// A slot counts as missing only when it is neither on disk nor empty; the first
				// missing slot ends both loops.
				bool all_contents = true;
				foreach( vib.Project.IContent content_ in arrContent )
				{
					if( content_ != null )
					{
						int paths = content_.Pathes();
						for( int content_i = 0; content_i < paths; content_i++ )
						{
							if( ( !content_.IsLocalExistByIndex( content_i ) ) && ( !content_.IsEmpty( content_i ) ) )
							{
								all_contents = false;
								break;
							}
						}
						if( !all_contents )
							break;
					}
				}
				if( all_contents )
				{
					answer( ResultInfo.Ok );
					return;
				}
			}

			if( prj as BelbevikProject != null )
			{
				// Skips empty slots and slots with no local path. Each item's size is its
				// cloud_size, or its size when cloud_size is 0, which is also logged.
				var arr_content = new List<Project.RequestContentItem>();
				var total_size = 0L;
				for( int content_i = 0; content_i < arrContent.Length; content_i++ )
				{
					var content = arrContent[ content_i ];
					if( content == null )
						continue;

					int paths = content.Pathes();
					for( int path_i = 0; path_i < paths; path_i++ )
					{
						if( content.IsEmpty( path_i ) )
							continue;

						if( string.IsNullOrEmpty( content.FullLocalPathByIndex( path_i ) ) )
							continue;

						var item = new Project.RequestContentItem();
						item.cloudPath = content.CloudPathByIndex( path_i );
						item.localPath = content.FullLocalPathByIndex( path_i );
						item.location = content.GetLocation( path_i );
						if( item.location.cloud_size == 0 )
							Log.Write( "Achtung!! {0} : cloud_size is 0 [{1}]", content, content.LocalPathByIndex( path_i ) );

						total_size += ( item.location.cloud_size != 0 ? item.location.cloud_size : item.location.size );
						arr_content.Add( item );
					}
				}
				// ScoreCounter starts with the total byte count of every queued item.
				ScoreCounter.Init( total_size, SyncOperation.Update );
				// The inner progress forwards state and total to the caller's progress, and a
				// caller cancel request cancels it.
				var pu = new vib.ProgressAsync( ( pu_inner ) =>
				{
					if( progress != null )
					{
						progress.setOperation( ProgressAsync.Operation.Download, pu_inner.getState(), pu_inner.getTotal() );
					}
				}, false );
				if( progress != null )
				{
					progress.AddCancelRequestListener( () => { pu.Cancel(); } );
				}
				// The total is set before the download starts, so the first update already has the
				// right maximum.
				pu.setOperation( ProgressAsync.Operation.Download, 0, total_size );
				( prj as BelbevikProject ).RequestContent( arr_content, ( ( ResultInfo res ) =>
				{
					answer( res );
				} ), pu, numAttemps, priority );
				return;
			}
			answer( new ResultInfo( Result.RESULT_ERROR ) );
		}

		/// <summary>
		/// Same request with a timeout of 0.
		/// </summary>
		public static void Prj4_RequestEditorCad( vib.Project.Cad cad, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1 )
		{
			Prj4_RequestEditorCad( cad, 0, answer, progress, numAttemps, priority );
		}

		/// <summary>
		/// Runs the CAD request in size-only mode against a fresh progress object and returns the
		/// maximum it recorded. When all content is already local, or the project is not a
		/// BelbevikProject, the request answers before setting that maximum. The result is then the
		/// progress object's initial value.
		/// </summary>
		public static long Prj4_GetEditorCadSize( vib.Project.Cad cad )
		{
			var prg = new vib.ProgressAsyncBase( null, true );

			Prj4_RequestEditorCad( cad, 0, ( ( ResultInfo res ) =>
			{
			} ), prg, -1, 1, true );

			long cnt;
			long max;
			prg.GetOperation( out cnt, out max );
			return max;
		}
		/// <summary>
		/// Covers the property, user_property and body contents. A content whose responce.location
		/// is null is ignored, both in the local check and in the download list.
		/// </summary>
		public static void Prj4_RequestEditorCad( vib.Project.Cad cad, int timeout, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, bool onlyComputeSize = false )
		{
			var arrContent =
				new vib.Project.Content[] {
					cad.property,
					cad.user_property,
					cad.body };

			{
				bool all_contents = true;

				foreach( vib.Project.Content content_ in arrContent )
				{
					if( content_ != null )
					{
						var responce = content_.responce;
						if( responce.location != null )
						{
							int paths = content_.Pathes();
							for( int content_i = 0; content_i < paths; content_i++ )
							{
								if( ( !content_.IsLocalExistByIndex( content_i ) ) && ( !content_.IsEmpty( content_i ) ) )
								{
									all_contents = false;
									break;
								}
							}
							if( !all_contents )
								break;
						}
					}
				}
				if( all_contents )
				{
					answer( new ResultInfo( Result.RESULT_OK ) );
					return;
				}
			}
			if( cad.project as BelbevikProject != null )
			{
				var arr_content = new List<Project.RequestContentItem>();
				var total_size = 0L;

				foreach( var content in arrContent )
				{
					if( content == null )
						continue;

					var responce = content.responce;
					if( responce.location == null )
						continue;
					int paths = content.Pathes();
					for( int path_i = 0; path_i < paths; path_i++ )
					{
						if( content.IsEmpty( path_i ) )
							continue;

						if( string.IsNullOrEmpty( content.FullLocalPathByIndex( path_i ) ) )
							continue;

						var item = new Project.RequestContentItem();
						item.cloudPath = content.CloudPathByIndex( path_i );
						item.localPath = content.FullLocalPathByIndex( path_i );
						item.location = content.GetLocation( path_i );
						if( item.location.cloud_size == 0 )
							Log.Write( "Achtung!! {0} : cloud_size is 0 [{1}]", content, content.LocalPathByIndex( path_i ) );

						total_size += ( item.location.cloud_size != 0 ? item.location.cloud_size : item.location.size );
						arr_content.Add( item );
					}
				}

				// In size-only mode the total is written to the caller's progress and the answer
				// is Ok, without any download.
				if( onlyComputeSize )
				{
					if( progress != null )
					{
						progress.setOperation( ProgressAsync.Operation.Download, 0, total_size );
					}
					answer( new ResultInfo( Result.RESULT_OK ) );
					return;
				}

				// Unlike the viewer-scene request, this path neither starts ScoreCounter nor links
				// the caller's cancel request to the inner progress.
				var progressUpdate = new vib.ProgressAsync( ( pu_inner ) =>
				{
					if( progress != null )
					{
						progress.setOperation( ProgressAsync.Operation.Download, pu_inner.getState(), pu_inner.getTotal() );
					}
				}, false );

				( cad.project as BelbevikProject ).RequestContent( arr_content, timeout, ( ( ResultInfo res ) =>
				{
					answer( res );
				} ), progressUpdate, numAttemps, priority );
				return;
			}
			answer( new ResultInfo( Result.RESULT_ERROR, "Prj4_RequestEditorCad : Belbevik project expected" ) );
		}


		/// <summary>
		/// An empty bucket name gives INVALID_PROJECT_ID and null. Otherwise the method pages
		/// through revisions until current_page reaches the total_pages the calls report back by
		/// ref. Example: total_pages 3 fetches pages 0, 1 and 2. A failing page stops the loop and
		/// its result goes to res, but the revisions gathered so far are still returned.
		/// </summary>
		public static List<Prj4_Revision> Prj4_GetListRevisions( string bucketName, out ResultInfo res )
		{
			if( String.IsNullOrEmpty( bucketName ) )
			{
				res = new ResultInfo( Result.INVALID_PROJECT_ID, "Invalid project id" );
				return null;
			}

			var arr = new List<Prj4_Revision>();

			res = Try( () =>
			   {
				   ResultInfo res_ = ResultInfo.Ok;

				   int total_pages = 0;
				   int current_page = 0;

				   do
				   {
					   List<db.ProjectRevJson> revisions;
					   res_ = BelbevikProject.updateV4_RequestPage<db.ProjectRevJson>( bucketName, Web.Methods.projectGetRevisions, 0, 1000000, current_page, ref total_pages, out revisions );

					   if( res_.res != Result.RESULT_OK )
						   break;

					   if( revisions != null )
					   {
						   foreach( var src in revisions )
						   {
							   DateTime dt = DateTime.MinValue;

							   DateTime dt_parsed;
							   // A missing or unparseable created value leaves the revision at
							   // DateTime.MinValue.
							   if( ( src.created != null ) && ( DateTime.TryParse( src.created, out dt_parsed ) ) )
								   dt = dt_parsed;

							   arr.Add( new Prj4_Revision()
							   {
								   number = src.number,
								   author = src.author.fullname,
								   created = dt,
								   notes = src.notes,
								   project_version = src.project_version
							   } );
						   }
					   }
					   current_page++;
				   } while( current_page < total_pages );

				   return res_;
			   }, "GetListRevisions" );
			return arr;
		}
	}
}
