/*
 * Row widget for one license: it shows the name on its button, reflects selection through a
 * two-state animator, and is positioned by the list through Repaint.
 */
using aux;

using UnityEngine;

using vim;
using Vector2 = UnityEngine.Vector2;
using vi4unity;
using License = vim.UserInfo.License;

namespace aux{}


public class PickLicenseView : MonoBehaviour, IView5
{
    [SerializeField] 
    RectTransform rect;

    [SerializeField] 
    MultiStateAnimator multistate;

    public ui5.TextButton5 btn;

    [System.NonSerialized] 
    public License license;


//------------------------------------------------------------------------------

    public void ResetEvents()
    {
        btn.onClick.RemoveAllListeners();
    }

//------------------------------------------------------------------------------

    public void Repaint(float y)
    {
        // y grows downward, so a row at y = 40 is placed at anchored y -40.
        rect.anchoredPosition = new Vector2(0, -y);
    }

//------------------------------------------------------------------------------


    public void Refresh(License license, bool selected)
    {
        this.license = license;
        btn.text = license.name;
        // State 1 marks the selected row, 0 the others.
        multistate.SetState(selected ? 1 : 0);                        
    }
        
}
