/*
 * Bit flags for a revision's state, which can be combined.
 */
using System;
// using ui.screens.common; (no such namespace; nothing here uses it)

namespace ui.screens.revisions
{
    [Flags]
    public enum RevisionModelStateEnum
    {
        None = 0,
        /// <summary>
        /// Each state is its own bit, so Current|Latest gives 3.
        /// </summary>
        Current = 1 << 0,
        Latest = 1 << 1,
        Selected = 1 << 2
    }
}
