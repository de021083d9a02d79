/*
 * Names the integers ToggleButton keeps in CurrentState: ENABLE equals what Off sets, DISABLE what
 * On sets.
 */
namespace ui.common
{
	public partial class ToggleButton
	{
		/// <summary>
		/// The states of a button that turns a feature on and off (CurrentState): ENABLE offers to turn it on
		/// (the button is off), DISABLE to turn it off (the button is on).
		/// </summary>
		public static class STATE
		{
			public const int ENABLE = 0;
			public const int DISABLE = 1;
		}
	}
}
