/*
 * Packages a project for a browser player. ExportProjectToWebFolder writes a ZIP copy holding
 * cloned revision params stripped of bucket and misc files, plus the settings file and the last
 * scene. It then fills an HTML page template with the ZIP's escaped name and hands off to
 * BelbevikProject.ExportSceneToWebFolder. A WebProject built by Create accepts no saves: SaveItem
 * throws, and listing screenshots or tracks returns InvalidOperation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using vib;

namespace amazon.lib
{
	public class WebProject : Project
	{
		protected WebProject(string path) : base(path)
		{

		}

		/// <summary>
		/// Loads the local revision params at once; if that throws, the half-built project is
		/// disposed before the exception propagates.
		/// </summary>
		public static new WebProject Create(Stream stream, string path)
		{
			var proj = new WebProject(path);
			try
			{
				proj.getRevisionParamsLocal();
			}
			catch (Exception)
			{
				proj.Dispose();
				throw;
			}
			return proj; 
		}

		#region web export
		public override string SaveItem(string nameOrPath, MemoryStream stream, FileType fileType = default(FileType), DateTime? date = null, MemoryStream thumbnail = null,
			string thumbnailExt = null, bool disposeStream = false, Action<Result, MiscFileItem> answer = null)
		{
			throw new NotSupportedException();
		}

		protected override Result GetScreenshotsOrTracks(FileType fileType, out List<MiscFileItem> list)
		{
			list = null;
			return Result.InvalidOperation;
		}

		static void createHtmlPage(string templateFolder, string pagename, string folder, string projectFileName)
		{
			// The template path is resolved relative to the executing assembly's directory, for
			// example "<assemblyDir>/../../templates/web/WebPlayer.html".
			var path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			path = System.IO.Path.Combine(path, templateFolder);
			path = System.IO.Path.Combine(path, pagename);
			using (var read = new StreamReader(path))
			{
				// folder and pagename are joined by plain concatenation, so folder must end with a
				// path separator.
				using (var write = new StreamWriter(folder + pagename))
				{
					var text = read.ReadToEnd();
					text = Regex.Replace(text, "vimproj.vimproj", projectFileName);
					write.Write(text);
				}
			}
		}

		internal static Result ExportProjectToWebFolder(Project project, string folder)
		{
			try
			{
				var destFile = project.Name;
				// Uri.EscapeUriString leaves '#' and '&' unescaped, so they are replaced first to
				// keep them out of the page's link to the ZIP.
				destFile = destFile.Replace("#", "_");
				destFile = destFile.Replace("&", "_");
				var escapedDestFile = Uri.EscapeUriString(destFile);
				string projectZip = folder + destFile + ".zip";
				using (var newProject = Create(projectZip, null, FileAccess.ReadWrite))
				{
					newProject.CreateZIPStorage(newProject.ProjectPath);
					var newParams = project.getRevisionParamsLocal();
					if (newParams != null)
					{
						// The params are cloned before bucketName and miscFiles are cleared, so
						// the source project's own params stay unchanged.
						newParams = newParams.Clone();
						newParams.bucketName = null;
						newParams.miscFiles = null;
						newParams.lastScene = project.GetSceneName();
						newProject.Params = newParams;
						newProject.writeRevisionParamsLocal(DateTime.Now, false, true);
					}
					else
					{
						Log.Write("ExportProjectToWebFolder: missing local params");
						return Result.NeedCreateRevision;
					}
					DateTime dt;
					// The settings file is optional; when it is missing, the export only logs it
					// and continues.
					MemoryStream stream = project.GetItemStreamCopy(@".jalrinex/settings", out dt);
					if (stream != null)
				    {
						newProject.ReplaceFileInZIP(@".jalrinex/settings", stream, dt);
					}
					else
                    {
						Log.Write("No Settings file.");
					}

					// The scene named by lastScene is copied as a vzs item; if it is missing, the
					// ZIP is committed without it.
					stream = project.GetItemStreamCopy(newParams.lastScene, out dt, FileType.vzs);
					if (stream != null)
					{
						
						newProject.ReplaceFileInZIP(MakePath(Project.FileType.vzs, newParams.lastScene), stream, dt);
					}
					// Commits the queued replacements inside the using block, before newProject is
					// disposed.
					newProject.CommitUpdates();
				}

				createHtmlPage("../../templates/web/", "WebPlayer.html", folder, escapedDestFile + ".zip");
				return BelbevikProject.ExportSceneToWebFolder(project, destFile, folder);
			}
			catch (Exception ex)
			{
				// Any exception, including a missing template file, is logged and reported as
				// InvalidOperation.
				Log.Write("ExportProjectToWebFolder: UnexpectedError: {0}", ex);
				return Result.InvalidOperation;
			}
		}
		#endregion
	}
}
