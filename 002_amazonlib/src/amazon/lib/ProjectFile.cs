/*
 * Builds and parses names used for revision control. A ProjectFile splits "name/revision" on '/',
 * and ToString joins the parts again. The static helpers build "name|suffix" keys from a date, a
 * CRC or any string. The Extract methods split such keys at the last '|', and fall back to the
 * last '/'.
 */
using System;

namespace amazon.lib
{
	public class ProjectFile
	{
		public string name;
		public string revision;	
		private const char SceneDelimiter = '/';
		private const char Delimiter = '|';

		public ProjectFile()
		{
		}

		/// <summary>
		/// Exactly one '/' is required: "a/b/c" yields three items and throws, and so does a string
		/// with no '/'.
		/// </summary>
		public ProjectFile(string str)
		{
			if(String.IsNullOrEmpty(str))
				throw new ArgumentException("Invalid argument to create File for Revision Control!");
			string[] items = str.Split(SceneDelimiter);
			if(items.Length != 2)
				throw new ArgumentException("Invalid argument to create File for Revision Control!");
			name = items[0];
			revision = items[1];
		}

		public override string ToString()
		{
			return name + SceneDelimiter + revision;
		}

		public static string MakeNameDate(string name, DateTime date)
		{
			// The sortable "s" format contains no '|', so ExtractNameAndDate can split at the last
			// '|' and parse the date back.
			return name + Delimiter + date.ToString("s");	
		}

		public static string MakeNameCrc(string name, long crc)
		{
			return name + Delimiter + crc;
		}

		public static string Concat(string str, string str2)
		{
			return str + Delimiter + str2;
		}

		public static string ExtractName(string fullName)
		{
			// Splitting at the last delimiter lets the name itself contain delimiters; for
			// example, "x/y|z" gives "x/y", and "a/b" with no '|' gives "a".
			int i = fullName.LastIndexOf(Delimiter);
			if(i < 0)
				i = fullName.LastIndexOf(SceneDelimiter);
			if(i < 0)
				throw new ArgumentException(string.Format("Invalid argument to get project name for Revision Control: {0}", fullName));
			return fullName.Substring(0, i);
		}

		public static string ExtractNameAndSecond(string fullName, out string second)
		{
			int i = fullName.LastIndexOf(Delimiter);
			if(i < 0)
				i = fullName.LastIndexOf(SceneDelimiter);
			if(i < 0)
				throw new ArgumentException(string.Format("Invalid argument to get project name for Revision Control: {0}", fullName));
			second = fullName.Substring(i + 1);
			return fullName.Substring(0, i);
		}

		public static string ExtractNameAndDate(string fullName, out DateTime date)
		{
			string str;
			string res = ExtractNameAndSecond(fullName, out str);			
			// An unparsable suffix does not throw; date is set to the current local time instead.
			if(! DateTime.TryParse(str, out date))
			{
				date = DateTime.Now;
			}
			return res;
		}
	}

	public class ProjectIntegrityException: Exception
	{
		public ProjectIntegrityException(string message):
			base(message)
		{
		}
	}
}
