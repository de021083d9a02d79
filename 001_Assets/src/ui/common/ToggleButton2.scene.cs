/*
 * ToggleButton2's setter treats only Pressed (1) as on; any other value releases it.
 */
namespace ui.common
{
	public partial class ToggleButton2
	{
		/// <summary>The values of CurrentState: released (off) and pressed (on).</summary>
		public static class State
		{
			public const int Clicked = 0;
			public const int Pressed = 1;
		}
	}
}
