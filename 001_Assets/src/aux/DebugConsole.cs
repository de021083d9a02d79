/*
 * Sends messages to the Unity log at three levels, and applies string.Format only when arguments
 * are given.
 */
using UnityEngine;

/// <summary>
/// The viewer's log: formats a message (when given arguments) and writes it to the Unity log.
/// </summary>
public static class DebugConsole
{
	public static void Log(string format, params object[] args)
	{
		Debug.Log(Format(format, args));
	}

	public static void LogWarning(string format, params object[] args)
	{
		Debug.LogWarning(Format(format, args));
	}

	public static void LogError(string format, params object[] args)
	{
		Debug.LogError(Format(format, args));
	}

	private static string Format(string format, object[] args)
	{
		// With no arguments the text goes out as is, so braces in a plain message such as "{x}"
		// need no escaping and cause no format error.
		return args == null || args.Length == 0 ? format : string.Format(format, args);
	}
}
