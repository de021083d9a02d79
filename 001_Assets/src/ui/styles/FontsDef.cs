/*
 * Fonts load from Resources when the class is first used; Resources.Load returns null for a
 * missing path, so a renamed or moved font file leaves its field null.
 */
using UnityEngine;

/// <summary>
/// The interface's fonts (Roboto, from the Resources folder "Fonts") and sizes.
/// </summary>
public static class FontsDef
{
	public const int FontSize13 = 13;
	public const int FontSize14 = 14;

	public static readonly Font RobotoLight = Resources.Load<Font>("Fonts/Roboto-Light");
	public static readonly Font RobotoRegular = Resources.Load<Font>("Fonts/Roboto-Regular");
	public static readonly Font RobotoMedium = Resources.Load<Font>("Fonts/Roboto-Medium");
	public static readonly Font RobotoBold = Resources.Load<Font>("Fonts/Roboto-Bold");
}
