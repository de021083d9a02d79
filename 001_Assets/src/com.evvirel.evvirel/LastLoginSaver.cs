/*
 * Keeps the remember-me choice, last login and email, session ticket and server region in
 * PlayerPrefs. On Start it puts the saved login into the TextControl and asks RevisionControl to
 * restore the saved ticket. Each later ticket change is written back through
 * SaveLastAuthentication and flushed with PlayerPrefs.Save.
 */
using UnityEngine;
using ui.text;
using vim;
using aux;
using cloud;
using amazon.lib;

[RequireComponent(typeof(TextControl))]
public class LastLoginSaver : MonoBehaviour
{
	const string keyRememberMe = "cloud.remember.me";
    const string keyCloudLastTicket = "cloud.last.ticket.v.4.0";
    const string keyCloudLastLogin = "cloud.last.login";
	const string keyCloudLastEmail = "cloud.last.email";
    const string keyCloudLastRegion = "cloud.last.region";

	TextControl holder;
	/// <summary>
	/// Defaults to true, matching the default of 1 read in Start, so a first run remembers the
	/// user.
	/// </summary>
	bool remember = true;

	public void SaveRememberMe()
	{
		PlayerPrefs.SetInt(keyRememberMe, remember ? 1 : 0);
	}
	public void SaveLastUser(string login, string email)
	{
		SaveRememberMe();
		if (remember)
		{
			PlayerPrefs.SetString(keyCloudLastLogin, login);
			PlayerPrefs.SetString(keyCloudLastEmail, email);
		}
		else
		{
			// Forgetting clears login, email and region; the ticket key is only removed by
			// SaveLastAuthentication.
			PlayerPrefs.DeleteKey(keyCloudLastLogin);
			PlayerPrefs.DeleteKey(keyCloudLastEmail);
			PlayerPrefs.DeleteKey(keyCloudLastRegion);
		}
	}

    public void SaveLastAuthentication(ITicket ticket, ServerNode region)
    {
        SaveRememberMe();
        // When not remembering, the flag is saved and any stored ticket is left as it is.
        if (! remember)
            return;
        // A null ticket, or a pending user in an enterprise build, removes the stored ticket and
        // region instead of saving them.
        if (ticket != null && (!HostApp.IsEnterprise || !UserInfo.CurrentUser.pending))
        {
            PlayerPrefs.SetString(keyCloudLastTicket, ticket.Value);
            PlayerPrefs.SetString(keyCloudLastRegion, TypeHelper.ToJson(region));
		} else {
            PlayerPrefs.DeleteKey(keyCloudLastTicket);
            PlayerPrefs.DeleteKey(keyCloudLastRegion);
		}
    }

	void Start()
	{
		// In a consolidated binary nothing is subscribed or restored and holder stays null.
		if (config.StartupSettings.IsBinaryConsolidated)
			return;
		holder = GetComponent<TextControl>();
		Singleton<RevisionControl>.Instance.TicketChanged += (ticket) =>
		{
			SaveLastAuthentication(ticket, Singleton<RevisionControl>.Instance.Region);
			PlayerPrefs.Save();
		};
		remember = PlayerPrefs.GetInt(keyRememberMe, 1) == 0 ? false : true;
		if (remember) {
			string last_login = PlayerPrefs.GetString (keyCloudLastLogin, string.Empty);
			holder.Value = last_login;
			string last_ticket = PlayerPrefs.GetString(keyCloudLastTicket, string.Empty);
			string last_region = PlayerPrefs.GetString(keyCloudLastRegion, string.Empty);
			ServerNode last_node = null;
            if (! string.IsNullOrEmpty(last_region)) {
                // Unparsable region JSON leaves last_node null; the ticket restore is still
                // attempted without a region.
                try {
                    last_node = LitJson.JsonMapper.ToObject<ServerNode>(last_region);
                } catch { }
            }
            if (!string.IsNullOrEmpty(last_ticket) && Singleton<RevisionControl>.Instance.RestoreTicket(last_ticket, last_login, last_node, string.Empty))
            {
                Debug.Log("Restored ticket: " + last_login);
            }
		}
	}
}
