/*
 * Right-panel child whose Open and Minimize hooks do nothing.
 */
using UnityEngine;

using ui.screens;

public sealed class CameraShareAsRightPanel : PanelChild {
	
	public override void Open() {
		
	}

	public override void Minimize() {
		
	}
	
}
