/*
 * Announces that the info object with this guid was removed.
 */
using System;
using UnityEngine;

public class InfoServiceObjRemoved : EventBase<InfoServiceObjRemoved>
{
	public System.Guid guid;
}
