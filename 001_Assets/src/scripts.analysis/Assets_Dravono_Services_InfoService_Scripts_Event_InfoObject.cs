/*
 * Announces that the info object with this guid was imported.
 */
using System;
using UnityEngine;

public class InfoObjectAfterImport : EventBase<InfoObjectAfterImport>
{
	public System.Guid guid = System.Guid.Empty;
}
