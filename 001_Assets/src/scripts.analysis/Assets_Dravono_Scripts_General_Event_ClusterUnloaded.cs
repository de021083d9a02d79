/*
 * Announces that a cluster was unloaded, passing its GameObject.
 */
using UnityEngine;

public class ClusterUnloaded : EventBase<ClusterUnloaded>
{
	public GameObject cluster;
}
