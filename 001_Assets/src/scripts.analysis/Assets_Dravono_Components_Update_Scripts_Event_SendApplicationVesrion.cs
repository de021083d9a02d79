/*
 * Sends the application version string, "1.0" when left unset.
 */
using UnityEngine;

public class SendApplicationVesrion : EventBase<SendApplicationVesrion>
{
	// Application version
	public string		versionApp	= "1.0";
}
