/*
 * Wraps the static amazon.lib.RevisionControl API in a Unity component that keeps the login
 * ticket, region and last operation result, and re-raises library and Project events as instance
 * events. Awake loads the bundled intermediate certificates and installs a process-wide TLS
 * validation callback before any request is made. Long operations (sync, convert, duplicate,
 * export, copy) share one pattern: reset Progress, create a ProgressAsync, start the library call,
 * and return this as an IDisposable. The completion callback then sets Result, Done and TaskEnded,
 * so callers poll those properties and call Dispose to cancel. User info lookups go through a
 * static cache that also guards against duplicate requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using UnityEngine;
using amazon.lib;
using vib;
using ui.screens;
using Security = System.Security.Cryptography;

using Org.BouncyCastle.Security.Certificates;

public sealed partial class RevisionControl : MonoBehaviour, IDisposable
{
		public event Action<ITicket> TicketChanged;
		/// <summary>
		/// The add and remove accessors attach handlers straight to the library's static events, so
		/// a handler stays subscribed after this component is gone unless it is removed explicitly.
		/// </summary>
		public event System.Action<List<amazon.lib.RevisionControl.ProjectItem>> AddedProjects
		{
				add{amazon.lib.RevisionControl.OnProjectsListAdded +=value;}
				remove{amazon.lib.RevisionControl.OnProjectsListAdded -= value;}
		}
		public event System.Action<List<amazon.lib.RevisionControl.ProjectItem>> RemovedProjects
		{
				add{amazon.lib.RevisionControl.OnProjectsListDeleted +=value;}
				remove{amazon.lib.RevisionControl.OnProjectsListDeleted -= value;}
		}
		public event System.Action<List<amazon.lib.RevisionControl.ProjectItem>> ChangedProjects
		{
				add{amazon.lib.RevisionControl.OnProjectsListChanged +=value;}
				remove{amazon.lib.RevisionControl.OnProjectsListChanged -= value;}
		}
		/// <summary>
		/// The Prj4_* events are raised only by the forwarding delegates that Awake attaches to
		/// Project's static events.
		/// </summary>
		public event System.Action Prj4_ChangedEditorSettings;
		public event System.Action Prj4_ChangedViewerScene;
		public event System.Action<Project.ViewPoint> Prj4_ChangedHomeViewPoint;
		public event System.Action<List<Project.IDocument>> Prj4_AddedDocuments;
		public event System.Action<List<Project.IDocument>> Prj4_RemovedDocuments;
		public event System.Action<List<Project.DocumentChange>> Prj4_ChangedDocuments;
		public event System.Action<List<Project.IDocument>> Prj4_ClosedDocuments;

		/// <summary>
		/// Assigning the current value again is a no-op.
		/// </summary>
		public vim.ServerNode Region { get{return _region;} private set { if(_region == value) {return;} _region = value; } }
		public ITicket Ticket
		{
				get{return _ticket;}
				private set
				{
						// TicketChanged fires only on a real change, so setting null twice
						// notifies once.
						if(_ticket == value) {return;}
						_ticket = value;
						if(TicketChanged != null) { TicketChanged(_ticket);}
				}
		}
		/// <summary>
		/// Rebuilds a ticket from stored credentials without a server login, and returns whether
		/// the library produced a non-null ticket.
		/// </summary>
		public bool RestoreTicket( string value, string email, vim.ServerNode region, string secret)
		{
				Region = region;
				Ticket = amazon.lib.RevisionControl.CreateTicket (value, email, region, secret);
				return Ticket != null;
		}
		/// <summary>
		/// True when there is no ticket or the last stored Result says the server rejected the
		/// ticket or the SSO session.
		/// </summary>
		public bool NeedAuthorization { get { return Ticket == null || Result.res == amazon.lib.Result.Server_InvalidTicket || Result.res == amazon.lib.Result.Server_InvalidSSO; } }

		private vim.ServerNode _region;
		private ITicket _ticket;
		
		
		/// <summary>
		/// Public keys of these certificates are the only ones ServerCertificateValidation accepts
		/// for chains the platform could not verify.
		/// </summary>
		private static IList<Org.BouncyCastle.X509.X509Certificate> intermediateCertificates;
		/// <summary>
		/// Rebuilds the list on every call. A file that fails to load or parse is logged and
		/// skipped, so the list may end up with fewer than four entries or none.
		/// </summary>
		private static void loadIntermediateCertificates()
		{
				intermediateCertificates = new List<Org.BouncyCastle.X509.X509Certificate>();
				var parser = new Org.BouncyCastle.X509.X509CertificateParser();
				Action<string> load = (file_name) => {
						try {
								byte[] bytes = null;
								// On Android the streaming assets are read through a URL request;
								// other platforms read them straight from the file system.
								if(Application.platform == RuntimePlatform.Android)
								{
										string url = Path.Combine(Platform.StreamingAssetsPath, file_name);
										using (var req = new WWW (url)) {
												// Busy-waits on the calling thread until the request
												// finishes, which blocks Awake for that time.
												while (!req.isDone) {}
												bytes = req.bytes;
										}

								}
								else
								{
										string path = Path.Combine(Platform.StreamingAssetsPathStatic, file_name);
										bytes = System.IO.File.ReadAllBytes(path);
								}
								Org.BouncyCastle.X509.X509Certificate cert = parser.ReadCertificate(bytes);
								intermediateCertificates.Add (cert);
						} catch(Exception e) {
								Log.Write(e.ToString());
						}
				};
				load ("evvirel_intermediate1.cer");
				load ("s3_intermediate1.cer");
				load ("evvirel_root_intermediate2.cer");
				load ("evvirel_root_intermediate1.cer");
		}
		/// <summary>
		/// Installed as the global validation callback. It accepts a certificate only if the
		/// platform found no errors, or if the certificate is present, its name matches, and its
		/// signature verifies against one of the loaded intermediate certificates.
		/// </summary>
		private static bool ServerCertificateValidation (object sender, Security.X509Certificates.X509Certificate certificate, Security.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
				// Test runtimes accept every certificate.
				if (Amazon.Util.UnityHelper.IsTestRuntime) {
						return true;
				}
				if(sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
				{
						return true;
				}
				// A missing certificate or a name mismatch is final; only chain-type errors go on
				// to the signature check.
				if((sslPolicyErrors & (System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable | System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
				{
						return false;
				}
				// The domain check runs only for HttpWebRequest senders; other senders go straight
				// to the signature check.
				if(sender is System.Net.HttpWebRequest)
				{
						var request = sender as System.Net.HttpWebRequest;
						var address = request.Address;
						if(!IsHostInDomain(address.Host, "evvirel.com") && !IsHostInDomain(address.Host, "amazonaws.com"))
						{ // pinning applies only to evvirel.com and amazonaws.com domains; other hosts must pass the platform checks
								return false;
						}
				}
				var certificateParser = new Org.BouncyCastle.X509.X509CertificateParser();
				byte[] certData   = certificate.GetRawCertData();
				if(certData == null)
				{
						return false;
				}
				var bouncyCert = certificateParser.ReadCertificate(certData);
				bool success = false;
				// With an empty intermediate list, success stays false and the certificate is
				// rejected.
				foreach(var intCert in intermediateCertificates)
				{
						try {
								// BouncyCastle Verify throws on a signature mismatch, so the empty
								// catch just moves on to the next intermediate key.
								bouncyCert.Verify(intCert.GetPublicKey());
								success = true;
								break;
						} catch {
						}
				}
				
				return success;

		}
		/// <summary>
		/// Matches the domain itself or any subdomain, ignoring case. For domain "d.com", host
		/// "a.d.com" matches but "xd.com" does not, because the suffix check needs the leading dot.
		/// </summary>
		private static bool IsHostInDomain(string host, string domain)
		{
				if(string.IsNullOrEmpty(host))
				{
						return false;
				}
				return string.Equals(host, domain, StringComparison.OrdinalIgnoreCase)
						|| host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
		}

		private void Awake ()
		{
				Debug.Log("Initialize revision control...");
				// Certificates must be loaded before the callback is installed, because the
				// callback reads the static list.
				loadIntermediateCertificates();
				try {
						// This replaces the validation callback for every HttpWebRequest in the
						// process, not only this component's.
						System.Net.ServicePointManager.ServerCertificateValidationCallback = ServerCertificateValidation;
				} catch(Exception e) {
						Debug.LogException(e);
				}
		
				// Gives the library the app build number.
				amazon.lib.RevisionControl.BuildNumber = Revision.revisionN;
				
				// These delegates are anonymous and never detached, so they keep this instance
				// reachable from Project's static events.
				Project.OnEditorSettingsChanged += delegate() {
						if (Prj4_ChangedEditorSettings!=null)
								Prj4_ChangedEditorSettings();
				};
				Project.OnViewerSceneChanged += delegate() {
						if (Prj4_ChangedViewerScene!=null)
								Prj4_ChangedViewerScene();
				};
				// A null view point is dropped and never forwarded.
				Project.OnHomeViewPointChanged += delegate(Project.ViewPoint view) {
						if ((view!=null)&&(Prj4_ChangedHomeViewPoint!=null))
								Prj4_ChangedHomeViewPoint(view);
				};
				Project.OnDocumentListAdded += delegate(List<Project.IDocument> list) {
						if (Prj4_AddedDocuments!=null) 
							Prj4_AddedDocuments(list);
				};
				Project.OnDocumentListRemoved += delegate(List<Project.IDocument> list) {
						if (Prj4_RemovedDocuments!=null)
							Prj4_RemovedDocuments(list);
				};
				Project.OnDocumentListChanged += delegate(List<Project.DocumentChange> list) {
						if (Prj4_ChangedDocuments!=null)
							Prj4_ChangedDocuments(list);
				};
				Project.OnDocumentListClosed += delegate(List<Project.IDocument> list) {
						if (Prj4_ClosedDocuments!=null)
							Prj4_ClosedDocuments(list);
				};
				
				// When the connection is established, ProjectOpener re-checks permissions. When
				// the ticket is invalid, the login screen is shown again with an expiry message.
				Web.OnConnectionEstablished += aux.Singleton<ProjectOpener>.Instance.CheckPermission;
				Web.OnInvalidTicket += () => {
						aux.Singleton<LoginScreen>.Instance.Minimized = false;
						aux.Trace.Error(aux.UserText.loginInformationHasExpired);
				};
		}
		
		/// <summary>
		/// Performs a blocking library login. Null credentials become empty strings, the library
		/// may rewrite region, and the return value is true only when a ticket was obtained.
		/// </summary>
		public bool Login (string login, string password, vim.ServerNode region)
		{				
				// Stays Error_Ungrouped if the library throws before filling its out parameter.
				ResultInfo resultInfo = new ResultInfo(amazon.lib.Result.Error_Ungrouped, null, null);
				try {
						if(login == null)
						{
								login = string.Empty;
						}
						if(password == null)
						{
								password = string.Empty;
						}
						string userName;
						// region is passed by ref, so Region is updated to whatever server node
						// the library settled on.
						var ticket = amazon.lib.RevisionControl.Login(login, password.ToCharArray(),ref region, out resultInfo, out userName);
						Debug.Log("Created ticket: " + (ticket != null ? "valid" : "invalid"));
						Region = region;
						Ticket = ticket;
				} 
				catch (Exception e) {
						Debug.LogException(e);
				}
				finally {
						// Result is always updated, even when an exception was thrown.
						Result = resultInfo;
				}
				
				if (Ticket == null) {
						aux.Trace.Error(aux.UserText.InternalError);
						Debug.LogError("Can't log in! RevisionControl error: " + amazon.lib.RevisionControl.ErrorMessage + ", Stack trace: " + amazon.lib.RevisionControl.StackTrace);
				}
				return Ticket != null;
		}
		
		/// <summary>
		/// Returns false right away when not logged in. Otherwise the uploader is stopped and the
		/// loaded project is closed whatever the server answers, but Ticket is cleared only when
		/// the logout result is OK.
		/// </summary>
		public bool Logout ()
		{
				if (Ticket == null)
						return false;
				// Stays Error_Ungrouped if the library call throws.
				Result result = amazon.lib.Result.Error_Ungrouped;
				try {
						result = amazon.lib.RevisionControl.Logout (Ticket);
				} catch (Exception e) {
						Debug.LogException(e);
				} finally {
						Result = new ResultInfo(result, null, null);
				}
				
				// dirty hack
				if (DorviLin.ViewerMaster.instance != null) {
						DorviLin.ViewerMaster.instance.RequestUploaderStop(delegate() {});
				}
				// The loaded project is unloaded even when logout fails.
				if (aux.Singleton<ProjectOpener>.Instance != null && aux.Singleton<ProjectOpener>.Instance.LoadedProject != null) {
						aux.Singleton<ProjectOpener>.Instance.LoadedProject = null;
                }
				
				if (Result.res != amazon.lib.Result.OK) {
						aux.Trace.Error(string.Format(aux.UserText.logoutError, amazon.lib.RevisionControl.ErrorMessage));
						Debug.LogError("Can't logout! RevisionControl error: " + amazon.lib.RevisionControl.ErrorMessage + ", Stack trace: " + amazon.lib.RevisionControl.StackTrace);
				} else {
						Debug.Log("Logout successful!");
						// The setter raises TicketChanged with null.
						Ticket = null;
				}
				
				return Ticket == null;
		}

    #region Project synchronization fields	
    /// <summary>
    /// Done, Progress, Project and ProjectReference are written by completion callbacks, often off
    /// the main thread, and polled by callers of the IDisposable-returning operations.
    /// </summary>
    public bool Done { get; set; }

		public bool ProjectUpdated {get;set;}

    public float Progress { get; set; }

    public Project Project { get; set; }
	
	public ProjectReference ProjectReference { get; set; }
	
	/// <summary>
	/// Reads and writes are guarded by resultLoker. Every assignment is logged, and if the result
	/// reports an invalid ticket or SSO session, clearing Ticket is queued on the Unity main
	/// thread, so TicketChanged fires there.
	/// </summary>
	public ResultInfo Result {
    	get {
        	lock (resultLoker) {
            	return result;
        	}
    	}
    	private set {
        	lock (resultLoker) {
            	result = value;
        	}
			Debug.Log("RevisionControl operation result: " + result);
			Action action = delegate{ 
				if(result.res == amazon.lib.Result.Server_InvalidTicket || result.res == amazon.lib.Result.Server_InvalidSSO)
					Ticket = null;	
			};
			UnityDispatcher.BeginInvoke(action);	
    	}
	}
    	
    ResultInfo result = new ResultInfo(amazon.lib.Result.Error_Ungrouped, null, null);
    object resultLoker = new object();
    #endregion
	
	/// <summary>
	/// Cancels a running foreground operation. If it has already ended, the handle is just dropped.
	/// With no operation, nothing happens.
	/// </summary>
	public void BreakSynchronization ()
	{
			if (progressAsync != null) {
					if (progressAsync.TaskEnded) {
							progressAsync = null;
							return;
					}
					progressAsync.CancelRequest();
					progressAsync = null;
			}
	}

	/// <summary>
	/// Builds the cache file path for a project. The revision suffix is added only when a revision
	/// is given and version sorts before "v4.00" (a null version also does). For example, "p", 5,
	/// "v3.10" gives "p.revision.5.vimproj", while version "v4.00" or revision -1 gives
	/// "p.vimproj".
	/// </summary>
	public static string ProjectCachePath (string projectId, int revision, string version = null)
	{
		string revisionStr = string.Empty;
		if(revision != -1 && string.Compare(version, "v4.00")<0)
		{
				revisionStr = string.Format (".revision.{0}", revision);
		}
		// Returns an empty string when the platform has no cache path.
		return string.IsNullOrEmpty (aux.Singleton<Platform>.Instance.CachePath) ? string.Empty : Path.Combine (aux.Singleton<Platform>.Instance.CachePath, string.Format ("{0}{1}.vimproj", projectId, revisionStr));
	}

	private ProgressAsync progressAsync = null;
	private struct SyncV4args {
		public int from_revision;
		public string exclude;
	}

	/// <summary>
	/// Background update state is separate from progressAsync. Both fields are non-null while a
	/// request runs, and they are cleared by the completion callback and the main-thread follow-up.
	/// </summary>
	private volatile ProgressAsync backgroudUpdateProjectProgress = null;
	private volatile Project backgroudUpdateProject = null;
	
	/// <summary>
	/// Cancels the foreground operation and resets the polled state, so the returned handle can be
	/// disposed to abort.
	/// </summary>
	public void Dispose ()
	{
    	BreakSynchronization ();
    	Done = false;
    	Progress = 0f;
	}
	
	/// <summary>
	/// Unsubscribes from the project's bucket and clears its local caches only on OK, then records
	/// the result and returns whether it was OK.
	/// </summary>
	public bool UnsubscribeProject (ProjectReference projectRef)
	{
			Result result = amazon.lib.Result.Error_Ungrouped;
			try {
				result = amazon.lib.RevisionControl.UnsubscribeProject (projectRef.BucketName);
				if (result == amazon.lib.Result.OK) {
						amazon.lib.RevisionControl.ClearCaches (projectRef);
				}
			} catch (Exception e) {
					DebugConsole.LogError("Exception: {0}", e);
			} finally {
					Result = new ResultInfo(result, null, null);
			}
			
			if (Result.res != amazon.lib.Result.OK) {
					aux.Trace.Error(string.Format("Unsubscribe error", amazon.lib.RevisionControl.ErrorMessage));
			} else {
					DebugConsole.Log("Unsubscribe {0} successful", projectRef.BucketName);
			}
			
			return Result.res == amazon.lib.Result.OK;
	}
	
	/// <summary>
	/// Synchronises a project to the given revision. Returns null when reference is null, otherwise
	/// this; completion is signalled by Done.
	/// </summary>
	public IDisposable SyncV4 (Project project, ProjectReference reference, int revision, string version)
	{
		if (reference == null)
			return null;

			// Old-format revisions may already exist on disk. If the folder storage opens, the
			// method finishes synchronously with an OK result, ProjectUpdated false and Done true.
			if(revision != -1 && string.Compare(version, "v4.00")<0)
			{
				var filePath = ProjectCachePath (reference.BucketName, revision, version);
				var projectV4 = Project.OpenFolderStorageV3_99(filePath);
				if(projectV4.storage != null)
				{ // file exist
						Result = ResultInfo.Ok;
						ProjectUpdated = false;
						Project = projectV4;
						Done = true;
						return this;
				}
				// The storage did not open, so the probe object is disposed and a normal sync
				// follows.
				projectV4.Dispose();
			}
			
		    if(string.IsNullOrEmpty(reference.FilePath))
			{
					// Falls back to the revision-less cache path when the reference has no file
					// path.
					reference.FilePath = ProjectCachePath (reference.BucketName, -1);
			}
		
		    Progress = 0f;
		    progressAsync = new ProgressAsync (delegate(ProgressAsyncInterface progress) {
		    		Progress = progress.Get();
		    }, false);
			// Captured locally so the completion callback marks its own ProgressAsync even if
			// progressAsync is later replaced or cleared.
			var myProgress = progressAsync;

		    // Runs on whatever thread the viewer reports completion. Result and TaskEnded are set
		    // there, but Project and Done are set later on the main thread, so Done is observed
		    // only after Project is assigned.
		    System.Action<Project, ResultInfo, bool, SyncV4args> result = delegate(Project resProject, ResultInfo resultInfo, bool updated, SyncV4args syncV4args) {
	        	Result = resultInfo;
				ProjectUpdated = updated;
				myProgress.TaskEnded = true;
				// Project.Prj4_updateViewerRevizionBranch is told whether the sync returned the
				// same Project instance that was passed in.
				vim.MainThreadActions.Add(delegate{
						Project = resProject;
						if(Project != null) {
								Project.Prj4_updateViewerRevizionBranch(project == Project);
								// Incremental application of document changes happens only when a
								// previous project existed (from_revision > 0) and the new current
								// revision reached it. On success it also notifies the network
								// client that the project was updated.
								if(syncV4args.from_revision > 0)
								{
										Project.Prj4_selectViewerRevisionReNew();
										Project.Prj4_getRevisionParamsLocal(null);
										if(Project.currentProjectRev.number >= syncV4args.from_revision)
										{ 
												Project.Prj4_documentsCacheApplyChangesAfterUpdate(syncV4args.from_revision, syncV4args.exclude);
												if(resultInfo.IsOk && amazon.lib.Notifier.NetworkBaseClient.Instance != null && amazon.lib.Notifier.NetworkBaseClient.Instance.IsReady)
												{
														amazon.lib.Notifier.NetworkBaseClient.Instance.OpProject_Operation(new Notifier.protocol.ProjectOperation{code=Notifier.protocol.ProjectOperation.Code.Updated});
												}
										}
								}
						}
						Done = true;	
			    });
			};
			
			{
			// Defaults mean a full sync with nothing to apply incrementally.
			SyncV4args syncV4args = new SyncV4args {
					from_revision=0,
					exclude=string.Empty
			};
			if(project != null)
			{
					// A project at revision 7 gives from_revision 8, along with the uuid of
					// revision 7.
					syncV4args.from_revision = project.currentProjectRev.number + 1;
					syncV4args.exclude = project.currentProjectRev.uuid;
			}

			// Uses DorviLin.ViewerMaster.instance without a null check, unlike the marker flush.
			DorviLin.ViewerMaster.instance.RequestSync (project,
                                                              reference, 
                                                              revision,
                                                              (p, r, u) => {result(p, r, u, syncV4args);},  
                                                              myProgress);
			}

			return this;
	}
    /// <summary>
    /// Starts at most one background update of the loaded project. It skips the request when no
    /// project is loaded, change operations are disabled, a foreground operation holds
    /// progressAsync, or a background update is already pending.
    /// </summary>
    public void Request_BackgroudUpdateProject() {
        var project = aux.Singleton<ProjectOpener>.Instance.LoadedProject;
        if(project == null) {
            return;
        }
        if(aux.Singleton<ProjectOpener>.Instance.AllChangeOperationsDisabled()) {
            return;
        }
        if(progressAsync != null) {
            return;
        }
        // Only the check is locked. The fields are assigned after the lock is released.
        lock(this) {
            if(backgroudUpdateProjectProgress != null || backgroudUpdateProject != null) {
                return;
            }
        }

		backgroudUpdateProjectProgress = new ProgressAsync(delegate(ProgressAsyncInterface p) {}, false);

        backgroudUpdateProject = project;

        // Runs when the library finishes. If Cancel already cleared backgroudUpdateProject, it
        // only clears the progress so the cancel loop can exit, and queues no main-thread work.
        amazon.lib.RevisionControl.Request_BackgroungUpdateProject(project, delegate (ResultInfo res) {
            lock(this) {
                if(backgroudUpdateProject == null) {
                    backgroudUpdateProjectProgress = null;
                    return;
                }
                backgroudUpdateProjectProgress = null;
            }
            
            // The branch is refreshed only if this request was not cancelled, the result is OK,
            // and the same project is still loaded.
            vim.MainThreadActions.Add(delegate {
                if(backgroudUpdateProject == project) {
                    if(res.IsOk && aux.Singleton<ProjectOpener>.Instance != null && ReferenceEquals(aux.Singleton<ProjectOpener>.Instance.LoadedProject, project))
                        project.Prj4_updateViewerRevizionBranch(true);
                }
                // The progress was cleared in the callback above, so this normally releases the
                // pending state and allows a new request.
                if(backgroudUpdateProjectProgress == null) {
                    backgroudUpdateProject       = null;
                    backgroudUpdateProjectProgress = null;
                }
            });
        }, backgroudUpdateProjectProgress);
    }

    /// <summary>
    /// Requests cancellation and marks the project as dropped, then blocks until the library
    /// callback clears the progress. With no pending progress it just drops the project reference.
    /// </summary>
    public void Cancel_BackgroudUpdateProject() {
        lock(this) {
            if(backgroudUpdateProjectProgress != null) {
                backgroudUpdateProjectProgress.CancelRequest();
                backgroudUpdateProject = null;
            } else {
                backgroudUpdateProject = null;
                return;
            }
        }
        // Polls every 10 ms. It ends only when the completion callback runs, which sets the
        // progress to null.
        while(true) {
            if(backgroudUpdateProjectProgress == null)
                return;
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// True from the start of a request until its main-thread follow-up has cleared both fields.
    /// </summary>
    public bool Is_BackgroudUpdateProject() {
        return backgroudUpdateProjectProgress != null || backgroudUpdateProject != null;
    }
	
	/// <summary>
	/// Converts a project to format 4 in the background. Returns null for a null project, and
	/// clamps reported progress to at most 1.
	/// </summary>
	public IDisposable Convert2to4 (Project project, bool permanently)
	{
			if (project == null)
					return null;
			
			Progress = 0f;
			
			progressAsync = new ProgressAsync (delegate(ProgressAsyncInterface progress) {
					float ret = progress.Get();
					if(ret > 1.0f) ret = 1.0f;
					Progress = ret;
			}, false);
			var myProgress = progressAsync;
			
			amazon.lib.RevisionControl.RequestConvertProject2to4 (project, permanently, true, delegate(ResultInfo result) {
					Result = result;
					Done = true;
					myProgress.TaskEnded = true;
			}, myProgress);
			
			return this;
	}
	/// <summary>
	/// Downloads all project content in the background and reports completion through Result and
	/// Done. Returns null for a null project.
	/// </summary>
	public IDisposable RequestAllContent (Project project)
	{
			if (project == null)
					return null;
			
			Progress = 0f;
			progressAsync = new ProgressAsync (delegate(ProgressAsyncInterface progress) {
				Progress = progress.Get();
			}, false);
			var myProgress = progressAsync;
			
			amazon.lib.RevisionControl.Prj4_RequestAllContent (project, delegate(ResultInfo result) {
					Result = result;
					Done = true;
					myProgress.TaskEnded = true;
			}, myProgress, -1, 1);
			return this;
	}
	/// <summary>
	/// Duplicates a project at the given revision. The new reference is stored in ProjectReference
	/// before Done is set, so pollers can read it once Done is true.
	/// </summary>
	public IDisposable RequestDublicate (ProjectReference srcRef, int revision, bool exclude_editor_content)
	{
			Progress = 0f;
			progressAsync = new ProgressAsync (delegate(ProgressAsyncInterface progress) {
				Progress = progress.Get();
			}, false);
			var myProgress = progressAsync;
			
			amazon.lib.RevisionControl.Prj4_RequestDublicate (srcRef, revision, exclude_editor_content, delegate(ResultInfo result, ProjectReference resRef) {
					ProjectReference = resRef;
					Result = result;
					Done = true;
					myProgress.TaskEnded = true;
			}, myProgress, true);
			return this;
	}
	/// <summary>
	/// Exports the project to an executable at exePath, reporting through Result and Done.
	/// </summary>
	public IDisposable RequestExportToEXE (ProjectReference projectReference, string exePath)
	{
			Progress = 0f;
			progressAsync = new ProgressAsync (delegate(ProgressAsyncInterface progress) {
				Progress = progress.Get();
			}, false);
			var myProgress = progressAsync;
			
			amazon.lib.RevisionControl.Prj4_RequestExportToEXE (projectReference, exePath, delegate(ResultInfo result) {
					Result = result;
					Done = true;
					myProgress.TaskEnded = true;
			}, myProgress, true);
			return this;
	}

	/// <summary>
	/// Copies a directory on a thread-pool thread. Any exception becomes an Error_Ungrouped result
	/// that carries the exception, and Done and TaskEnded are always set afterwards.
	/// </summary>
	public IDisposable DirectoryCopy (string sourceDirName, string destDirName)
	{
		Progress = 0f;
		progressAsync = new ProgressAsync(delegate(ProgressAsyncInterface progress) {
			Progress = progress.Get();
		}, false);
		var myProgress = progressAsync;
		ThreadPool.QueueUserWorkItem(delegate(object _state) {
			try {
				Result = vib.Utils.DirectoryCopy(sourceDirName, destDirName, true, myProgress);
			} catch (Exception e) {
				Result = new ResultInfo(amazon.lib.Result.Error_Ungrouped, null, e);
			}
			Done = true;
			myProgress.TaskEnded = true;
		});
		return this;
	}
	
	/// <summary>
	/// Opens the markers API through the viewer unless the binary is consolidated, in which case
	/// the marker API is called directly.
	/// </summary>
	public amazon.lib.Result MarkesrApi_OpenProject(ProjectReference projectReference,
                                                    Project project,
                                                    bool keepProjectPtr = true,
                                                    bool enable_events = true,
                                                    bool read_only = false)
	{
		if (!config.StartupSettings.IsBinaryConsolidated) {
            return DorviLin.ViewerMaster.instance.DoMarkersApi_OpenProject(projectReference, project, keepProjectPtr, enable_events, read_only);
		} else {
			return vim.Marker.api.OpenProject(projectReference, project, keepProjectPtr, enable_events, read_only);
		}
	}
	/// <summary>
	/// Also falls back to the direct marker API when no viewer instance exists.
	/// </summary>
	public static void MarkesrApi_FlushCache(Project project, bool bCommit)
	{
		if (config.StartupSettings.IsBinaryConsolidated || DorviLin.ViewerMaster.instance == null) {
			vim.Marker.api.FlushCache(project, bCommit);
		} else {
            DorviLin.ViewerMaster.instance.DoMarkersApi_FlushCache(project, bCommit);
        }
	}
	/// <summary>
	/// Uses the current Ticket, which may be null when not logged in.
	/// </summary>
	public amazon.lib.RevisionControl.Worker RequestProjectList ()
	{
			return amazon.lib.RevisionControl.Request_GetProjectsList (Ticket);
	}

  /// <summary>
  /// Coroutine that resolves user info and always invokes action once, with null for an empty id or
  /// a failed request. Lookup order is the static cache, then the current room's user list (only
  /// users with an avatar URL), then a server request.
  /// </summary>
  public IEnumerator GetUserInfo(string userId, Action<vim.UserInfo> action)
  {
    yield return new WaitForEndOfFrame();

    if (string.IsNullOrEmpty (userId))  {
      if (action != null) {
        action (null);
      }
      yield break;
    }
    // Waits while another coroutine is fetching the same id, so each id is requested at most once
    // at a time and the later caller can use the cached result.
    while(userInfoRequests.Contains(userId)) {
      yield return new WaitForEndOfFrame();
    }
    vim.UserInfo userInfo = null;
    if (userInfoCache.TryGetValue (userId, out userInfo)) {
      if (action != null) {
        action (userInfo);
      }
      yield break;
    }
		if(aux.Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom != null)
		{
			var user = aux.Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom.GetUser(userId);
			if(user != null && user.AvatarUrl != null)
			{
				var retInfo = new vim.UserInfo(userId, user.FirstName, user.LastName, user.AvatarUrl, user.EMail);
                userInfoCache[userId] = retInfo;
				if (action != null) {
					action (retInfo);
				}
				yield break;
			}
		}
    // Marks the id as in flight before requesting. The callback removes it even on failure, which
    // releases waiting coroutines.
    userInfoRequests.Add (userId);
    amazon.lib.AccountManager.RequestGetUserInfo (userId, delegate(ResultInfo resInfo, vim.UserInfo user, bool CompletedSynchronously) {
			// Only successful, non-null results are cached, and an entry that already exists is
			// never overwritten.
			if(resInfo.res == amazon.lib.Result.OK && !userInfoCache.ContainsKey(userId) && user != null)
				userInfoCache[userId] = user;
      userInfoRequests.Remove (userId);
      if (action != null) {
        action (user);
      }
    });
  }
  /// <summary>
  /// Static, so the cache and in-flight set are shared by all instances. Nothing shown removes
  /// cached entries.
  /// </summary>
  static IDictionary<string, vim.UserInfo> userInfoCache= new Dictionary<string, vim.UserInfo>();
  static HashSet<string> userInfoRequests = new HashSet<string>();
}
