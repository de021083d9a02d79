/*
 * Enums of the markup style and of the sketch display. MarkupShape stores these values as ints,
 * both in issue data and in saved styles, so no member's number can change without changing how
 * those stored values read.
 */
namespace markup
{
	/// <summary>The colours a markup's line, fill and text can take (the inspector's combo box ids).</summary>
	public enum ColorTypeEnum
	{
		/// <summary>
		/// White is also what ToColor returns for any value it does not list.
		/// </summary>
		White = 0,
		Black = 1,
		Red = 2,
		Orange = 3,
		Yellow = 4,
		Green = 5,
		Blue = 6,
		Purple = 7,
		Gray = 8,
	}

	/// <summary>The heads an arrow end can carry (stored as the int of vim.Marker.MarkupArrow start/endType).</summary>
	public enum ArrowheadTypeEnum
	{
		None = 0,
		Arrow = 1,
		OpenArrow = 2,
		Circle = 3,
		Square = 4,
	}

	/// <summary>The dash patterns of a markup's line (None draws no line).</summary>
	public enum LineTypeEnum
	{
		None = 0,
		Solid = 1,
		Dash = 2,
		Dot = 3,
		DashDot = 4,
	}

	/// <summary>The opacities of a markup's fill, in steps of ten percent (None: no fill).</summary>
	public enum OpacityTypeEnum
	{
		/// <summary>
		/// MarkupShape looks each member's opacity up in MarkupManager.opacityValues and uses 0
		/// when the member is missing.
		/// </summary>
		None = 0,
		Opacity10 = 1,
		Opacity20 = 2,
		Opacity30 = 3,
		Opacity40 = 4,
		Opacity50 = 5,
		Opacity60 = 6,
		Opacity70 = 7,
		Opacity80 = 8,
		Opacity90 = 9,
		Opacity100 = 10,
	}

	/// <summary>How a markup's text lines up in its box.</summary>
	public enum TextAlignmentEnum
	{
		Left = 0,
		Right = 1,
		Center = 2,
	}
}

namespace project.settings
{
	/// <summary>The line width of the sketch display mode: thin or thick.</summary>
	public enum LineWidthEnum
	{
		Thing = 0,
		Thick = 1,
	}
}
