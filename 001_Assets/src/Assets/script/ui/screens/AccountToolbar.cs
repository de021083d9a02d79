/*
 * Runs an account drop-down: the ComboBox on the same object lists account actions, and the
 * serialized elements show the user's short name, region and online state. Awake caches the
 * ComboBox, and Start then wires its events. Start also makes both the RevisionControl change
 * event and the web connection event call Refresh, then draws the labels once.
 */
using aux;
using System;
using ui.screens;
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(ComboBox))]
    public sealed class AccountToolbar : MonoBehaviour
    {
        [SerializeField] private Element userTitleElement = null;
        [SerializeField] private Element regionNameElement = null;
        [SerializeField] private ToggleButton onlineIndicatorElement = null;

        private ComboBox comboBox;

        private void Awake()
        {
            comboBox = GetComponent<ComboBox>();
        }

        private void Start()
        {
            // Only the profile item is matched by id. Every other item is treated as logout, which
            // also brings up the login screen.
            comboBox.Items.OnItemClicked += (RadioGroupItem item) =>
                {
                    if (item.Id == (int)AccountToolbarItemsEnum.ItemProfile)
                    {
                        Singleton<ProfileScreen>.Instance.Minimized = false;

                    }
                    else
                    {
                        RevisionControl.Instance.Logout();
                        Singleton<LoginScreen>.Instance.Minimized = false;
                    }
                };
            comboBox.Items.Holder.clickCallback += () => { comboBox.Expanded = false; };
            // Opening the list while nobody is signed in is undone at once and the login screen is
            // shown instead. Collapsing is ignored.
            comboBox.OnExpandedChanged += (bool expanded) =>
                {
                    if (!expanded || vim.UserInfo.CurrentUser != null)
                        return;

                    comboBox.Expanded = false;
                    Singleton<LoginScreen>.Instance.Minimized = false;
                };

            Singleton<RevisionControl>.Instance.TicketChanged += (amazon.lib.ITicket ticket) => { Refresh(); };
            amazon.lib.Web.OnConnectionChanged += (bool isConntected) => { Refresh(); };

            Refresh();
        }

        private void Refresh()
        {
            var user = vim.UserInfo.CurrentUser;

            // Each element is optional, so an unassigned reference is skipped.
            if (userTitleElement != null)
            {
                // The short name is the first name plus the initial of the last name, e.g.
                // FirstName "Jo" and LastName "Smith" give "Jo S". An empty last name shows only
                // the first name, and no user shows the login title.
                userTitleElement.Title = (user == null) ? UserText.LogInTitle : !String.IsNullOrEmpty(user.LastName) ? user.FirstName + " " + user.LastName[0] : user.FirstName;
                userTitleElement.Tooltip = (user == null) ? UserText.LogInTitle : user.FullName;
            }

            if (regionNameElement != null)
            {
                regionNameElement.Title = (Singleton<RevisionControl>.Instance.Region != null) ? UserText.GetLocalizedString(Singleton<RevisionControl>.Instance.Region.id) : string.Empty;
            }

            if (onlineIndicatorElement != null)
            {
                // State 1 is shown when the last connection check succeeded, 0 otherwise.
                onlineIndicatorElement.CurrentState = (amazon.lib.Web.LastConnected) ? 1 : 0;
            }
        }
    }
}
