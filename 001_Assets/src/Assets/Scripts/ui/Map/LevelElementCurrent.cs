/*
 * A row labelled "Current" whose height is pushed in by SetHeight, which refreshes the label at
 * once. Visibility clicks raise its own event with this row.
 */
using UnityEngine;
using vim;

public class LevelElementCurrent : LevelElementBase
{
    public override string Name { get { return "Current"; } }

    public event System.Action<LevelElementCurrent> VisibilityButtonClicked;

    protected override void OnVisibilityClick(iGUI.iGUIElement caller)
    {
        if (VisibilityButtonClicked != null)
        {
            VisibilityButtonClicked(this);
        }
    }

    public void SetHeight(float height)
    {
        Height = height;
        RefreshHeightLabel();
    }
}
