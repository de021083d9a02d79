using System;
// using ui.screens.common; (a namespace this version does not have; the file uses nothing of it)

namespace ui.screens.revisions
{
    [Flags]
    public enum RevisionModelStateEnum
    {
        None = 0,
        Current = 1 << 0,
        Latest = 1 << 1,
        Selected = 1 << 2
    }
}
