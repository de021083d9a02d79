/*
 * RemoveBatch removes documents one by one and reports through a single callback. On success it
 * gives every document whose Remove returned true; on an exception it gives an Error result with
 * those removed so far, or null if none were.
 */
using System;
using System.Collections.Generic;
using amazon.lib;

namespace vib
{
	public abstract partial class Project
	{
		/// <summary>Removes the documents (a gallery's selection); answer gets the result and those removed.</summary>
		public void RemoveBatch(List<IDocument> documents, Action<ResultInfo, List<IDocument>> answer)
		{
			var removed = new List<IDocument>();
			try
			{
				foreach (var document in documents)
					if (document.Remove())
						removed.Add(document);
			}
			catch (Exception e)
			{
				answer(new ResultInfo(Result.Error, e.Message, e), removed.Count > 0 ? removed : null);
				return;
			}
			answer(new ResultInfo(Result.OK), removed);
		}
	}
}
