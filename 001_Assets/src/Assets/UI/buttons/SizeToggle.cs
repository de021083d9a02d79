/*
 * Toggle whose integer data is a height: setting it stores the value and resizes both the on and
 * off panels to match.
 */
using UnityEngine;
using iGUI;

public class SizeToggle : AdvancedToggle<int>
{
    [SerializeField]
    private iGUIPanel elementOn;
    [SerializeField]
    private iGUIPanel elementOff;

    private int data;

    public override void SetData(int h)
    {
        this.data = h;
        elementOn.setHeight(h);
        elementOff.setHeight(h);
    }

    public override int GetData()
    {
        return this.data;
    }
}
