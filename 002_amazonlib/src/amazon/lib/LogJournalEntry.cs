/*
 * A journal record of who did what, stamped with its creation time in the constructor and turned
 * into JSON by ToString through LitJson's JsonMapper.
 */
using System.Reflection;
using LitJson;

using DateTime = System.DateTime;

namespace amazon.lib
{
	[Obfuscation(Exclude=true)]
	class LogJournalEntry
	{
		public static string ver = "v0.241";
		public string nick;
        public string user;
		public string action;
		DateTime date;

		public LogJournalEntry() { date = DateTime.Now; }

		public DateTime GetDate() { return date; }

		public override string ToString()
		{
			return JsonMapper.ToJson(this);
		}
	}
}
