/*
 * Announces that a cluster was loaded, passing its GameObject.
 */
using UnityEngine;

public class ClusterLoaded : EventBase<ClusterLoaded>
{
	public GameObject cluster;
}
