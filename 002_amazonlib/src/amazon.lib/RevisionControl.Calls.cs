using System;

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

		private static ResultInfo ProcessExceptionInfo(Exception e, BelbevikProject project)
		{
			return ProcessExceptionInfo(e, project, false, Result.ExceptionError);
		}
	}
}
