/*
 * Payload-free request to start the update download.
 */
using UnityEngine;

public class StartDownloadEvent : EventBase<StartDownloadEvent>
{
}
