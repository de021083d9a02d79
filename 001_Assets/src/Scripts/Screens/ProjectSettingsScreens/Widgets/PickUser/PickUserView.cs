/*
 * Row widget for one team user: the button shows the text TypeHelper.FullNameOrEmail gives for the
 * user, a two-state animator shows selection, and Repaint places the row.
 */
using aux;

using UnityEngine;

using vib;
using vi4unity;
using Vector2 = UnityEngine.Vector2;

namespace aux{}


public class PickUserView : MonoBehaviour, IView5
{
    [SerializeField] 
    RectTransform rect;

    [SerializeField] 
    MultiStateAnimator multistate;

    public ui5.TextButton5 btn;

    [System.NonSerialized] 
    public vib.Project.TeamUser user;


//------------------------------------------------------------------------------

    public void ResetEvents()
    {
        btn.onClick.RemoveAllListeners();
    }

    //------------------------------------------------------------------------------

	public void Repaint(float y)
	{
		// Positive y moves the row down: y = 60 sets anchored y to -60.
		rect.anchoredPosition = new Vector2(0, -y);
	}

	//------------------------------------------------------------------------------


    public void Refresh(vib.Project.TeamUser pUser, bool selected = false)
	{
		user = pUser;
        btn.text = TypeHelper.FullNameOrEmail(user);
        // State 1 is selected, 0 unselected.
        multistate.SetState(selected ? 1 : 0);                        
	}
        
}
