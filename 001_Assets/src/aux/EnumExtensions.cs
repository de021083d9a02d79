using System;

/// <summary>
/// Flags of an enum: whether a value has all the bits of a flag (state.Has(StateEnum.Loaded)).
/// </summary>
public static class EnumExtensions
{
	public static bool Has<T>(this T value, T flag) where T : struct, IConvertible
	{
		long bits = Convert.ToInt64(flag);
		return (Convert.ToInt64(value) & bits) == bits;
	}
}
