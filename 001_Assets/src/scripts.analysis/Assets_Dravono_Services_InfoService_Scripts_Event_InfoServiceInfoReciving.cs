/*
 * Delivers an updated info object body as raw bytes, together with its guid.
 */
using System;
using UnityEngine;

public class InfoServiceObjUpdated : EventBase<InfoServiceObjUpdated>
{
	public System.Guid guid;
	public byte[] body;
}
