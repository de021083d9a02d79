/*
 * Short overloads of the exception handlers default disposeEnabled to false and the result to
 * Result.ExceptionError, then pass on to the full forms. FileItemNameMaker joins the short names
 * of several file lists into one comment text across repeated calls. For the export GUI, one
 * method builds the path where another app opens a project. Another runs DetachFromCloud on a pool
 * thread and reports the outcome through a callback.
 */
using System;
using System.Collections.Generic;

namespace amazon.lib
{
	/// <summary>The forms in which some RevisionControl pieces call the Universe piece's exception handlers.</summary>
	public static partial class RevisionControl
	{
		/// <summary>An exception of an operation on no particular project, as a result.</summary>
		private static Result ProcessException(Exception e, BelbevikProject project)
		{
			return ProcessException(e, project, false, Result.ExceptionError);
		}

		private static Result ProcessException(Exception e, BelbevikProject project, bool disposeEnabled)
		{
			return ProcessException(e, project, disposeEnabled, Result.ExceptionError);
		}

		/// <summary>Makes the short names of changed files for a commit's comment (amazon.res piece: its
		/// NameMakerDelegate); the names of one list follow its annotation, comma-separated.</summary>
		class FileItemNameMaker
		{
			public vib.Project.FileType fileType;
			public string ss = string.Empty;
			/// <summary>
			/// Counts names across all calls, so a comma also separates names of different lists.
			/// Writing n(x) for extractName's result, lists [a] with "A:" and [b,c] with "B:" give
			/// "A:n(a)B:,n(b),n(c)".
			/// </summary>
			int i;

			public void makeFileNameDelegate(List<string> list, string sAnnot)
			{
				// An empty list adds nothing, not even its annotation.
				if (list.Count == 0)
					return;
				ss += sAnnot;
				foreach (string name in list)
				{
					if (i > 0)
						ss += ',';
					ss += extractName(name, fileType);
					i++;
				}
			}
		}

		private static ResultInfo ProcessExceptionInfo(Exception e, BelbevikProject project)
		{
			return ProcessExceptionInfo(e, project, false, Result.ExceptionError);
		}
	}
}

namespace amazon.lib
{
	/// <summary>The forms in which the export GUI calls RevisionControl.</summary>
	public static partial class RevisionControl
	{
		/// <summary>Where another app opens a project under a title: a file in the working folder's "open" folder (made if missing).</summary>
		public static string CreateAppOpenProjectPath(string title)
		{
			// A null or empty title becomes "project", and each character that is invalid in a
			// file name becomes '_'.
			string name = string.IsNullOrEmpty(title) ? "project" : title;
			foreach (char c in System.IO.Path.GetInvalidFileNameChars())
				name = name.Replace(c, '_');
			string folder = System.IO.Path.Combine(vib.Utils.GlobalConfig.WorkingFolder, "open");
			System.IO.Directory.CreateDirectory(folder);
			// The name is not made unique, so the same title always gives the same path.
			return System.IO.Path.Combine(folder, name + ".vimproj");
		}

		/// <summary>Makes a cloud project a local one (DetachFromCloud) on a worker thread; answer(result).</summary>
		public static void RequestConvertToLocal(vib.ProjectReference projectReference, Action<ResultInfo> answer)
		{
			// The work and the answer both run on a pool thread, not on the caller's thread.
			System.Threading.ThreadPool.QueueUserWorkItem(_ =>
			{
				ResultInfo res;
				try
				{
					res = DetachFromCloud(projectReference, false);
				}
				catch (Exception e)
				{
					// Any exception becomes an ExceptionError result, so it never escapes the pool
					// thread, where an unhandled exception would end the process, and the answer
					// still runs.
					res = new ResultInfo(Result.ExceptionError, e.Message, e);
				}
				// With a null answer the detach still runs and its result is dropped.
				if (answer != null) answer(res);
			});
		}
	}
}
