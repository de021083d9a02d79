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
			int i;

			public void makeFileNameDelegate(List<string> list, string sAnnot)
			{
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
