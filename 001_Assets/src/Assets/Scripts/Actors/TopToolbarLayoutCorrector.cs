/*
 * Keeps the iGUI layout root and a uGUI RectTransform pushed down below the toolbar. On start, and
 * whenever the toolbar container is enabled or disabled, it sets a shared top margin of 33 when
 * the toolbar is visible and 0 when it is not.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(SuperTopToolbar))]
public sealed class TopToolbarLayoutCorrector : MonoBehaviour
{
    private int TopMargin
    {
        get { return _top;}
        set
        { 
            if(_top == value)
                return;

            _top = value;

            RectOffset margin = iGUILayoutRoot.margin;
            margin.top = _top;
            iGUILayoutRoot.setMargin(margin);

            ui5LayoutRoot.offsetMax = new Vector2(0f, -_top);
        }
    }

    [SerializeField]
    private iGUIElement iGUILayoutRoot;

    [SerializeField]
    private RectTransform ui5LayoutRoot;

    private SuperTopToolbar topToolBar;

    private const int ShowTopMargin = 33;

    /// <summary>
    /// Starts at -1, so the first Refresh always differs from it and applies the margin to both
    /// roots.
    /// </summary>
    private int _top = -1;

    void Awake(){
        topToolBar = GetComponent<SuperTopToolbar>();
    }

    void Start(){
        topToolBar.container.enableCallback += Refresh;
        topToolBar.container.disableCallback += Refresh;
        Refresh();
    }

    void Refresh(iGUIElement e)
    {
        Refresh();
    }

    private void Refresh(){
        TopMargin = topToolBar.IsVisible ? ShowTopMargin : 0;
    }
}
