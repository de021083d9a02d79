/*
 * Describes one revision: its number (-1 when unset), byte size, author, date and a RevisionDesc.
 */
using System;

namespace amazon.lib
{
	public class Author
	{
		public string fullName = null;
		public int id;
	}
	public class ProjectRevision
	{
	    public int number = -1;
		public long size = 0;
		public Author author = new Author();
		public DateTime date = new DateTime();
		public RevisionDesc desc = new RevisionDesc();
		public string description;

		/// <summary>
		/// Uses desc.size when it is positive; otherwise it estimates two thirds of size in integer
		/// math, so a size of 900 gives 600.
		/// </summary>
		public long RevisionSize
		{
			get
			{
				if(desc.size > 0)
					return desc.size;
				return 2*size/3;
			}
		}
	}
}
