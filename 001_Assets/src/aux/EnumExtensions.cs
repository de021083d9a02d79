/*
 * Tests for enum flags and clears them by working on the values as 64-bit integers.
 */
using System;

/// <summary>
/// Flags of an enum: whether a value has all the bits of a flag (state.Has(StateEnum.Loaded)), the value
/// without them.
/// </summary>
public static class EnumExtensions
{
	public static bool Has<T>(this T value, T flag) where T : struct, IConvertible
	{
		// A zero flag always counts as present, since value & 0 == 0.
		long bits = Convert.ToInt64(flag);
		return (Convert.ToInt64(value) & bits) == bits;
	}

	public static T Remove<T>(this T value, T flag) where T : struct, IConvertible
	{
		// Example: 0b0111 without 0b0010 gives 0b0101.
		return (T)Enum.ToObject(typeof(T), Convert.ToInt64(value) & ~Convert.ToInt64(flag));
	}
}
