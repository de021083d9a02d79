/*
 * Carries two string callbacks, one for the update description and one for its size.
 */
using UnityEngine;

public class RecieveUpdateInfo : EventBase<RecieveUpdateInfo>
{
	public delegate void RecieveUpdateDesc(string updateInfo);
    public delegate void RecieveUpdateSize(string updateSize);
    public RecieveUpdateDesc updateInfo;
	public RecieveUpdateSize updateSize;
}
