/*
 * Every color is built once, when the class is first used, from 0..255 components through FromInt.
 * gb_over is the same blue as base_blue, and bb_def and wb_def are both plain white.
 */
using UnityEngine;

/// <summary>
/// The interface's palette: buttons on gray (gb), blue (bb) and white (wb) in their default, hovered (over) and
/// disabled (dis) states, the color picker's colors, and the marks of information and deadlines.
/// </summary>
public static class ColorsDef
{
	public static readonly Color base_blue = FromInt(0, 122, 204);

	public static readonly Color gb_def = FromInt(64, 64, 64);
	public static readonly Color gb_over = FromInt(0, 122, 204);
	public static readonly Color gb_dis = FromInt(150, 150, 150);

	public static readonly Color bb_def = FromInt(255, 255, 255);
	public static readonly Color bb_over = FromInt(204, 229, 245);
	public static readonly Color bb_dis = FromInt(128, 175, 214);

	public static readonly Color wb_def = FromInt(255, 255, 255);
	public static readonly Color wb_def_text = FromInt(64, 64, 64);
	public static readonly Color wb_over = FromInt(229, 241, 250);
	public static readonly Color wb_dis = FromInt(200, 200, 200);

	public static readonly Color pickerRed = FromInt(229, 57, 53);
	public static readonly Color pickerOrange = FromInt(251, 140, 0);
	public static readonly Color pickerBlue = FromInt(30, 136, 229);
	public static readonly Color pickerGreen = FromInt(67, 160, 71);
	public static readonly Color pickerViolet = FromInt(142, 36, 170);

	public static readonly Color lightBlueInfo = FromInt(225, 240, 252);
	public static readonly Color lightRedInfo = FromInt(252, 228, 228);
	public static readonly Color notificationGreen = FromInt(80, 179, 45);
	public static readonly Color redDeadlineText = FromInt(211, 47, 47);

	/// <summary>The color of 0..255 components.</summary>
	public static Color FromInt(int r, int g, int b)
	{
		// Divides each component by 255 and sets alpha to 1, so 0 gives 0, 204 gives 0.8 and 255
		// gives 1; values outside 0..255 are not clamped here.
		return new Color(r / 255f, g / 255f, b / 255f, 1f);
	}
}
