/*
 * Forwards usage statistics to Statistics.AddStat, either as a bare action or with a duration in
 * seconds and optional named parameters.
 */
using System.Collections.Generic;
using vim;

namespace amazon.lib
{
	/// <summary>The usage statistics as the export GUI records them (events with their duration in seconds).</summary>
	public static class Statistic
	{
		public static void Add(StatActionType action)
		{
			Statistics.AddStat(action);
		}

		public static void Add(StatActionType action, float seconds, Dictionary<string, string> parameters = null)
		{
			Statistics.AddStat(action, seconds, parameters);
		}
	}
}
