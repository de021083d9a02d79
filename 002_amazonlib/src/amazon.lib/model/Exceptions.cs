/*
 * Declares two exceptions. A scene conflict keeps the conflicting object and builds its message
 * from it and an optional reason. A database failure wraps an optional inner exception.
 */
using System;

namespace amazon.lib
{
	/// <summary>A chunk of the scene that changed both here and in the cloud in ways that cannot be merged.</summary>
	public class SceneConflictException : Exception
	{
		/// <summary>The chunk (or its hash) in conflict.</summary>
		public readonly object Conflict;

		public SceneConflictException(object conflict, string reason)
			: base(string.Format("scene conflict at {0}{1}", conflict, string.IsNullOrEmpty(reason) ? string.Empty : ": " + reason))
		{
			Conflict = conflict;
		}
	}

	/// <summary>The project's database (local or cloud) failed.</summary>
	public class AmazonDBException : Exception
	{
		public AmazonDBException(string message, Exception inner = null)
			: base(message, inner)
		{
		}
	}
}
