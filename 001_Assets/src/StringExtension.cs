/*
 * Adds AllIndexesOF, which lazily yields each position of a substring, ignoring case. The search
 * resumes after each match, so searching "aaaa" for "aa" gives 0 and 2.
 */
using System;
using System.Collections.Generic;

public static class StringExtension
{
	public static IEnumerable<int> AllIndexesOF(this string str, string value)
	{
		// Because the method is an iterator, this exception is thrown on the first enumeration
		// step, not at the call itself.
		if (string.IsNullOrEmpty(value))
			throw new ArgumentException("the string to find may not be empty", "value");
		for (int index = 0; ; index += value.Length)
		{
			index = str.IndexOf(value, index, StringComparison.OrdinalIgnoreCase);
			if (index == -1)
				break;
			yield return index;
		}
	}
}
