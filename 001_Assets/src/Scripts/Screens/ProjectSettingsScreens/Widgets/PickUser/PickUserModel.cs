/*
 * View model for one team-user row: it stores the user and a selection flag, and repaints the
 * bound view whenever either changes, rebinding the row button to raise Click.
 */
using System;
using aux;
using vib;
using vi4unity;

public class PickUserModel : ViewModelBase<PickUserView>
{
    public vib.Project.TeamUser user;

    bool selected;

	//-----------------------------------------------------------------

	public event Action Click = () => {};

	//-----------------------------------------------------------------

	public PickUserModel(vib.Project.TeamUser user)
	{
		Refresh(user);
	}

	public void Refresh(vib.Project.TeamUser user)
	{
		this.user = user;

		RefreshView();
	}

	//-----------------------------------

	public void ToggleSelected(bool select)
	{
		selected = select;
		RefreshView();
	}

	//-----------------------------------

	protected override void RefreshView()
	{
		if (View != null)
		{
			// Clearing listeners first keeps exactly one Click handler on a reused view.
			View.ResetEvents();
			View.Refresh(user, selected);

			View.btn.onClick.AddListener(() =>
				{
					Click();
				});
		}
	}
}
