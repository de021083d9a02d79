/*
 * Gives MsgArgBool an empty constructor and one that sets val.
 */
namespace DorviLin
{
    public partial class MsgArgBool
    {
        public MsgArgBool()
        {
        }

        public MsgArgBool(bool val)
        {
            this.val = val;
        }
    }
}
