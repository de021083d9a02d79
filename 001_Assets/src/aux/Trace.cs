using System;
using UnityEngine;

namespace aux
{
	/// <summary>
	/// Tells the user of errors and warnings and asks him to confirm: the screen on top (a message box, the profile)
	/// receives them; with no receiver they go to the log (a confirmation is then taken as refused).
	/// </summary>
	public static class Trace
	{
		/// <summary>(message, button title)</summary>
		public static Action<string, string> ErrorReceiver;
		/// <summary>(message, button title)</summary>
		public static Action<string, string> WarningReceiver;
		/// <summary>(message, ok title, cancel title, action given the user's answer)</summary>
		public static Action<string, string, string, Func<bool, bool>> ConfermationReceiver;

		public static void Error(string message)
		{
			Debug.LogError(message);
			if (ErrorReceiver != null)
				ErrorReceiver(message, UserText.OK);
		}

		public static void Warning(string message)
		{
			Debug.LogWarning(message);
			if (WarningReceiver != null)
				WarningReceiver(message, UserText.OK);
		}

		public static void Confirmation(string message, string okTitle, string cancelTitle, Func<bool, bool> action = null)
		{
			Debug.Log("Confirmation: " + message);
			if (ConfermationReceiver != null)
				ConfermationReceiver(message, okTitle, cancelTitle, action);
			else if (action != null)
				action(false);
		}
	}
}
