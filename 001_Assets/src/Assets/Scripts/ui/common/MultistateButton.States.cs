/*
 * Lets code compare a MultistateButton's CurrentState with named values instead of bare numbers.
 */
namespace ui.common
{
    public partial class MultistateButton
    {
        /// <summary>The button's usual states, as CurrentState numbers them (0: normal).</summary>
        public enum StatesEnum
        {
            Normal = 0,
            Hover = 1,
            Pushed = 2
        }
    }
}
