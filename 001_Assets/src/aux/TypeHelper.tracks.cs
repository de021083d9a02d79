/*
 * Formats a double duration the same way as the float overload: whole seconds, m:ss under an hour
 * and h:mm:ss from an hour on.
 */
using System;

namespace aux
{
	public static partial class TypeHelper
	{
		/// <summary>A duration in seconds as the players show it: m:ss, or h:mm:ss from an hour on.</summary>
		public static string FormatDuration(double seconds)
		{
			var span = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
			// Example: 3599.6 rounds to 3600 and shows "1:00:00", while 3599.4 shows "59:59".
			return span.TotalHours >= 1 ? string.Format("{0}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds)
				: string.Format("{0}:{1:00}", span.Minutes, span.Seconds);
		}
	}
}
