/*
 * Checks an update server for a newer build and offers to install it. Start arranges for a check
 * once the app leaves the initialization screen, outside the Unity editor and only when the binary
 * is not consolidated. StartTestFotUpdate fetches the server's version XML on a thread-pool thread
 * and compares it with Revision.revisionN. It then fetches the changelog and shows
 * UpdaterMessageBox. OnAnswer records skipped versions in PlayerPrefs or opens the installer URL.
 * Editor and viewer builds use different endpoints under the same base URL.
 */
using UnityEngine;

using vim;
using aux;
using ui;

using System;
using System.IO;
using System.Net;
using System.Xml;

using application.logic;
using Daltalia.Localization;

public partial class Updater : MonoBehaviour
{
    /// <summary>
    /// HasEditor chooses between the editor and viewer variants of every URL below.
    /// </summary>
    private static bool HasEditor { get { return amazon.lib.RevisionControl.IsEditorAvalable(); } }

    private string installUrlFull
    {
        get { return HasEditor ? installUrlEditor : installUrlViewer; }
    }

    private string update_server
    {
        get { return HasEditor ? update_server_editor : update_server_viewer; }
    }

    private string changelogUrl
    {
        get { return HasEditor ? changelogUrlEditor : changelogUrlViewer; }
    }

    private static string installUrlEditor { get { return config.StartupSettings.UpdateServerUrl + "/msi64"; } }
    private static string installUrlViewer { get { return config.StartupSettings.UpdateServerUrl + "/viewer/build"; } }

    private static string update_server_editor { get { return config.StartupSettings.UpdateServerUrl + "/editor"; } }
    private static string update_server_viewer { get { return config.StartupSettings.UpdateServerUrl + "/viewer"; } }
    
    private static string changelogUrlEditor { get { return config.StartupSettings.UpdateServerUrl + "/changelog/editor/"; } }
    private static string changelogUrlViewer { get { return config.StartupSettings.UpdateServerUrl + "/changelog/viewer/"; } }

    private const string keyLastSkipVersion = "keyLastSkipVersion";

    private const string iniFileName = "update.ini";
    private string IniFilePath { get { return iniFileName; } }
    
    void Awake ()
    {
		
    }

    void Start ()
    {
        if (config.StartupSettings.IsBinaryConsolidated)
            return;

		Singleton<FeaturesController>.Instance.CurrentStateChanged += (ScreensEnum from, ScreensEnum to) =>
		{
			// Only the transition out of initialization triggers the check, and it honours a
			// previously skipped version.
			if (from == ScreensEnum.INITIALIZATiON)
			{
				try
				{
					if (!Application.isEditor)
						StartTestFotUpdate (true);
				}
				catch (Exception e)
				{
					Debug.LogException (e);
				}
			}
		};
    }

    void OnAnswer (UpdaterMessageBox.Answer answer, int serverVersion)
    {
        switch (answer)
        {
            case UpdaterMessageBox.Answer.Skip:
                // Remembers which version was skipped, so later automatic checks stay silent until
                // a higher version appears.
                PlayerPrefs.SetInt (keyLastSkipVersion, serverVersion);
                break;

            case UpdaterMessageBox.Answer.Install:
                UnityHelpers.OpenURL (installUrlFull);
                break;

            // Nothing is stored for Later, so the next check asks again.
            case UpdaterMessageBox.Answer.Later:
                break;
        }
    }

    private int GetCurrentVersion()
    {
        int verionn;

        // An unparsable revision, or one that is zero or below, gives -1, and that stops the
        // update check.
        if (int.TryParse (Revision.revisionN, out verionn)
            && verionn > 0)
                return verionn;

        return -1;
    }

    void webRequest (string request, Action<string> answer)
    {
        System.Threading.ThreadPool.QueueUserWorkItem ((object state) =>
        {
            try
            {
                // A URL that does not produce an HttpWebRequest leaves the cast null. The
                // resulting exception lands in the catch, like network or read errors.
                HttpWebRequest httpRequest = WebRequest.Create (request) as HttpWebRequest;
                httpRequest.Method = "GET";
                amazon.lib.Web.FixMonoProxyBug (httpRequest);

                using (WebResponse response = httpRequest.GetResponse ())
                {
                    using (Stream stream = response.GetResponseStream ())
                    {
                        using (StreamReader reader = new StreamReader (stream))
                        {
                            string result = reader.ReadToEnd ();
                            // The result is queued through MainThreadActions.Add rather than
                            // passed to answer on the pool thread. Every failure reaches answer as
                            // null.
                            MainThreadActions.Add (() => { answer (result); });
                        }
                    }
                }
            }
            catch
            {
                MainThreadActions.Add (() => { answer (null); });
            }
        });
    }

    public void StartTestFotUpdate (bool useSkipVersion, bool showMsg = false)
    {
        bool gotValidServerVersion = false;
        int serverVersion = -1;

        webRequest (update_server, (string responce_text) =>
        {
            if (!String.IsNullOrEmpty (responce_text))
            {
                try
                {
                    XmlDocument doc = new XmlDocument ();
                    // With a null XmlResolver, the document does not fetch external DTDs or
                    // entities.
                    doc.XmlResolver = null;
                    doc.LoadXml (responce_text);

                    var node = doc.SelectSingleNode ("installerInformation/versionId");

                    string version_text = node.InnerText;

                    if (Int32.TryParse (version_text, out serverVersion))
                        gotValidServerVersion = true;
                }
                catch (Exception e)
                {
                    Debug.LogError (e.ToString ());
                }
            }

            // A missing response, bad XML, an absent versionId node or a non-numeric version all
            // end here. The user is warned only on a manual check (showMsg).
            if (!gotValidServerVersion)
            {
                if (showMsg)
                    Trace.Warning (UserText.CantConnectUpdateServer);
                return;
            }

            int currentUserVersion = GetCurrentVersion ();

            if (currentUserVersion < 0)
                return;

            // The changelog is requested for the current version, for example the changelog base
            // URL followed by 1200. An empty or failed changelog shows nothing at all, not even
            // the up-to-date notice.
            webRequest (changelogUrl + currentUserVersion, (string changelog_text) =>
            {
                if (!String.IsNullOrEmpty (changelog_text))
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument ();
                        doc.XmlResolver = null;
                        doc.LoadXml (changelog_text);

                        XmlNodeList xmlNodeList = doc.DocumentElement.ChildNodes;
                        string message = GetMessage (xmlNodeList);

                        // When useSkipVersion is false, -1 disables the skip check, so a manual
                        // check ignores earlier skips.
                        int skipVersion = useSkipVersion ? PlayerPrefs.GetInt (keyLastSkipVersion, -1) : -1;

                        // Example: current 1200 and server 1250 with 1250 skipped gives no prompt;
                        // a server at 1260 prompts again.
                        if (currentUserVersion >= 0 && serverVersion > currentUserVersion && (skipVersion < 0 || skipVersion < serverVersion))
                        {
                            Singleton<UpdaterMessageBox>.Instance.Show ((UpdaterMessageBox.Answer a) =>
                            {
                                OnAnswer (a, serverVersion);
                            }, message);
                        }
                        else if (showMsg)
                        {
                            Trace.Warning (UserText.YouAreOnTheLastestVersion);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError (e.ToString ());
                    }
                }
            });
        });
    }

    private String GetMessage(XmlNodeList nodes)
    {
        String message = String.Empty;

        LocalizationImpl local = Singleton<LocalizationImpl>.Instance;

        // Each child of the root is one changelog entry. Its version, published and content
        // children are turned into Unity rich text in document order.
        for (int i = 0; i < nodes.Count; ++i)
        {
            var xmlNodeList = nodes.Item (i).ChildNodes;

            for (int j = 0; j < xmlNodeList.Count; j++)
            {
                var item = xmlNodeList.Item (j);

                string tempStr = item.InnerText;

                if (item.Name == "version")
                {
                    message += "<size=15><color=black>Version : " + tempStr + "</color></size>";
                }
                else if (item.Name == "published")
                {
                    DateTime time = DateTime.Parse (tempStr);
                    // The published date is parsed with DateTime.Parse and formatted in the
                    // localization's current culture; month names follow that culture.
                    message += time.ToString (" (dd MMMM yyyy)", local.currentCulture);
                }
                else if (item.Name == "content")
                {
                    // Turns the changelog's HTML fragments into rich text: definition items become
                    // line breaks, non-breaking spaces are dropped, and bold becomes black text.
                    tempStr = tempStr.Replace ("</dd><dd>", "\n");
                    tempStr = tempStr.Replace ("&nbsp;", String.Empty);
                    tempStr = tempStr.Replace ("<b>", "<color=black>");
                    tempStr = tempStr.Replace ("</b>", "</color>");

                    message += "\n" + tempStr;

                    // Entries are separated by blank lines, and no separator follows the last one.
                    if (i != nodes.Count - 1)
                        message += "\n\n\n";
                }
            }
        }

        return message;
    }

}
