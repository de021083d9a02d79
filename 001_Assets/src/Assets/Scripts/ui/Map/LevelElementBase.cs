/*
 * Base for map level rows. Awake routes areaButton clicks to the virtual OnVisibilityClick and
 * applies the unselected colors. Start writes Name into its label once. Select and Unselect swap
 * the background and text colors.
 */
using UnityEngine;
using System.Collections;
using iGUI;

public class LevelElementBase : MonoBehaviour
{
    [SerializeField]
    iGUIPanel background;

    [SerializeField]
    protected iGUILabel labelName;

    [SerializeField]
    protected iGUILabel labelHeight;

    [SerializeField]
    protected iGUIButtonExtended areaButton;

    [SerializeField]
    Color colorBackgroundSelected;

    [SerializeField]
    Color colorTextNameNormal;

    [SerializeField]
    Color colorTextHeightNormal;

    [SerializeField]
    Color colorTextSelected;

    [SerializeField]
    Color colorBackgroundNormal = Color.white;

    public virtual float Height
    {
        get;
        protected set;
    }

    public virtual string Name
    {
        get;
        private set;
    }

    protected string heightFormat = "0.00";


    void Awake()
    {
        if (areaButton != null)
        {
            areaButton.clickCallback += OnVisibilityClick;
        }

        Unselect();
    }

    void Start()
    {
        labelName.label.text = Name;
    }

    protected virtual void OnVisibilityClick(iGUIElement caller)
    {
    }

    protected virtual void OnAreaVisibilityClick(iGUIElement caller)
    {
        Debug.LogError("OnAreaVisibilityClick");
    }

    public void Select()
    {
        background.backgroundColor = colorBackgroundSelected;
        labelName.labelColor = colorTextSelected;
        labelHeight.labelColor = colorTextSelected;
    }

    public void Unselect()
    {
        background.backgroundColor = colorBackgroundNormal;
        labelName.labelColor = colorTextNameNormal;
        labelHeight.labelColor = colorTextHeightNormal;
    }

    public virtual void RefreshHeightLabel()
    {
        // Reads the virtual Height, so subclasses must set or override it before calling this.
        labelHeight.label.text = Ruler.GetDistanceTextWithSign(Height, Ruler.LabelMode.MAP);
    }

    /// <summary>
    /// Compares b to a, so sorting is by descending height: heights 0, 3 and -1 sort as 3, 0, -1.
    /// </summary>
    public static int Comparer(LevelElementBase a, LevelElementBase b)
    {
        return b.Height.CompareTo(a.Height);
    }
}
