/*
 * Turns diff chunks into text for logging. A string chunk's comma-separated fields become lines or
 * an array, and other data falls back to ToString.
 */
using System;
using System.Collections.Generic;
using vib.difference;
using vib.scene;

namespace amazon.lib.difference
{
  public static class Utils
  {
	public static string chunk2string(Chunk value) 
		{
			if ((value == null) || (value.Data == null)) return string.Empty;
			if (!(value.Data is string)) return value.Data.ToString();
			// Commas become newlines and braces become spaces, so "{a,b}" turns into " a\nb ". A
			// null chunk or null data gives an empty string.
			return (value.Data as string).Replace(',', '\n').Replace('{', ' ').Replace('}', ' ');
		}

	public static string[] Split(this Chunk value) 
		{
			// Always returns at least one element, so a null chunk gives { "" } rather than an
			// empty array.
			if ((value == null) || (value.Data == null)) return new string[] { string.Empty };
			if (!(value.Data is string)) return new string[] { value.Data.ToString() };
			return (value.Data as string).Split(',');
		}

	private static void printArray(string name, List<string> lst) 
		{
			if (lst == null) return;
			Log.PushIndent(2);
			Log.Write(name);
			foreach (var str in lst)
				Log.Write("{0}", str);
			Log.PopIndent();
		}

	public static void PrintCatDiffs(string key, Changes lst) 
		{
			if (string.IsNullOrEmpty(key))
				Log.Write(key);
			if (lst == null) return;
			if ((lst.inserted == null) || (lst.inserted.Count == 0)) { if (lst.deleted != null && lst.deleted.Count > 0) ; return; }
		}
  }
}
