/*
 * Compares two enum values by their whole integer value, so any extra or missing flag makes them
 * differ.
 */
using System;

/// <summary>
/// Flags of an enum compared as a whole: whether a value holds exactly the flags of another
/// (a hot key's modifiers Is the modifiers held now).
/// </summary>
public static class EnumFlags
{
	public static bool Is<T>(this T value, T other) where T : struct, IConvertible
	{
		return Convert.ToInt64(value) == Convert.ToInt64(other);
	}
}
