/*
 * Raises onCreateMarker when markers are enabled and shows the locked message otherwise. The area
 * is passive when change operations are disabled or marker creation is not permitted. This is
 * rechecked on permission and loaded-project changes. While VR is active, the area is disabled.
 */
using System;
using amazon.lib;
using aux;
using iGUI;
using UnityEngine;
using ui.common;
using vim;

public class AddMarkerButton : MonoBehaviour {
	[SerializeField]	Area addMarker;
	
	public event Action onCreateMarker;
	
	void Awake() {
		addMarker.clickCallback += AddMarker;
	}
	
	void Start() {
		RefreshMarkersAccess();
		if (VRManager.VRActive) {
			addMarker.setEnabled(false);
		}
		
		Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshMarkersAccess;
		Singleton<Markers2>.Instance.OnLoadedProjectChanged += p => {RefreshMarkersAccess();};
	}
	
	void RefreshMarkersAccess () {
		addMarker.Passive = Singleton<ProjectOpener>.Instance.AllChangeOperationsDisabled() || !Singleton<Markers2>.Instance.IsEnabled(Marker.OP.CREATE, null);
	}	
	
	void AddMarker () {
		if(Singleton<Markers2>.Instance.IsMarkersEnabled()) {
			if(onCreateMarker != null)
				onCreateMarker();
		} else {
			Singleton<Markers2>.Instance.ShowMarkersLockedMessage();
		}
	}
}
