/*
 * Reports a pressed context button with its host object and user string.
 */
using UnityEngine;

public class ContextButtonPressed : EventBase<ContextButtonPressed>
{
	public GameObject host;
	public string userData;
}
