/*
 * Formats a number of seconds as a clock-like duration, and lists an object's public instance
 * properties that take no index.
 */
using System;
using System.Reflection;

namespace aux
{
	public static partial class TypeHelper
	{
		/// <summary>A duration in seconds as the players show it: m:ss, or h:mm:ss from an hour on.</summary>
		public static string FormatDuration(float seconds)
		{
			// The value is rounded to whole seconds first and negatives become 0. Examples: 59.6
			// gives "1:00" and 3725 gives "1:02:05".
			var time = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
			return time.TotalHours >= 1
				? string.Format("{0}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds)
				: string.Format("{0}:{1:00}", time.Minutes, time.Seconds);
		}

		/// <summary>The public instance properties of an object (without indexers).</summary>
		public static PropertyInfo[] GetProperties(object obj)
		{
			return Array.FindAll(obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public), p => p.GetIndexParameters().Length == 0);
		}
	}
}
