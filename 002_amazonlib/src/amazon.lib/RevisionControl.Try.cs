/*
 * Lets callers wanting a type derived from ResultInfo reuse the ResultInfo-returning Try, casting
 * its answer back to T.
 */
using System;

namespace amazon.lib
{
	public static partial class RevisionControl
	{
		/// <summary>Try with a result of a ResultInfo kind.</summary>
		internal static T Try<T>(Func<T> func, string methodId = null, int numAttemps = -1) where T : ResultInfo
		{
			return (T)Try((Func<ResultInfo>)(() => func()), methodId, numAttemps);
		}
	}
}
