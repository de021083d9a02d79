/*
 * View model for one license row: it holds the license and a selection flag, and repaints its
 * bound view whenever either changes, rewiring the row button to raise Click.
 */
using System;
using aux;
using vim;
using vi4unity;
using License = vim.UserInfo.License;

public class PickLicenseModel : ViewModelBase<PickLicenseView>
{
    public License license;

    bool selected;


    //-----------------------------------------------------------------

    public event Action Click = () => {};

    //-----------------------------------------------------------------

    public PickLicenseModel(License license)
    {
        Refresh(license);
    }

    //-----------------------------------

    public void Refresh(License license)
    {
        this.license = license;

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
        if(View != null)
        {
            // Listeners are cleared before one is added, so repeated refreshes of a reused view
            // never stack Click handlers.
            View.ResetEvents();
            View.Refresh(license, selected);

            View.btn.onClick.AddListener(() =>
            {
                Click();
            });
        }
    }
}
