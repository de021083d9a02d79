/*
 * Blocks scene object placement when true and lifts the block when false.
 */
using UnityEngine;

public class SceneObjectsPlacementBlock : EventBase<SceneObjectsPlacementBlock>
{
	public bool block;
}
