/*
 * A row for one LevelDef. Height and Name come from the level, or zero and empty when none is set.
 * Visibility clicks are forwarded with the row to VisibilityButtonClicked subscribers.
 */
using UnityEngine;
using vim;
using aux;

public class LevelElement : LevelElementBase
{
    [SerializeField]
    public iGUI.iGUIElement container;

    public LevelDef level;

    public event System.Action<LevelElement> VisibilityButtonClicked;

    public override float Height
    {
        get
        {
            return level != null ? level.elevation : 0;
        }
    }

    public override string Name
    {
        get
        {
            return level != null ? level.name : string.Empty;
        }
    }

    /// <summary>
    /// Call before the base Start runs, because Start copies Name into the label only once.
    /// </summary>
    public void Initialize(LevelDef level)
    {
        this.level = level;
        RefreshHeightLabel();
    }

    protected override void OnVisibilityClick(iGUI.iGUIElement caller)
    {
        if (VisibilityButtonClicked != null)
        {
            VisibilityButtonClicked(this);
        }
    }
}
