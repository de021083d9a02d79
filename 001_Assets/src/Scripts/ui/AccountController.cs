/*
 * Sets this element's title to "Version " followed by UserText.versionInfo formatted with the
 * short version and the revision number.
 */
using UnityEngine;
using ui.common;
using ui.screens;
using iGUI;
using services;
using aux;
using vim;
using ui.text;
using amazon.lib;

[RequireComponent(typeof(ui.common.Element))]
internal class Version: MonoBehaviour
{
	private void Start()
    {
        var element = GetComponent<ui.common.Element>();
        element.Title = "Version " + VersionNumber;
    }

	static private string VersionNumber
	{
		get 
		{
			return string.Format(aux.UserText.versionInfo, aux.UserText.versionShort, Revision.revisionN);
		}
	}
}
