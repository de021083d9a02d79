/*
 * Forwards Unity's per-frame Update and LateUpdate, and the application quit event, to the shared
 * network client, skipping each call while NetworkBaseClient.Instance is absent or not a
 * NetworkClient.
 */
using UnityEngine;
using amazon.lib.Notifier;

public sealed class NetworkControl : MonoBehaviour
{
	public NetworkClient Client {
		get { return NetworkBaseClient.Instance as NetworkClient; }
	}

	public void Start () {
        ApplicationQuitter.Instance.OnQuit += OnAppQuit;
	}

    public void Update () {
        if (Client != null)
            Client.Update();
    }

    public void LateUpdate () {
        if (Client != null)
            Client.LateUpdate();
    }

    public void OnAppQuit () {
        if (Client != null)
            Client.OnApplicationQuit();
    }
}
