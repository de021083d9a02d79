/*
 * Moves the 3D camera to an item while keeping its orientation: objects are viewed from six radii
 * back along the view direction, and rooms from their position raised by the configured camera
 * height.
 */
using UnityEngine;
using aux;

public class LayerItemTeleporter
{
	public static void Teleport(ItemElement item)
	{
		var pos = item.ObjectLink.pos;
		var look = UnityHelpers.Camera3d.transform.forward;
		var up = UnityHelpers.Camera3d.transform.up;
		var newPos = pos;
		
		if (!item.IsRoom) {
			newPos = pos - item.ObjectLink.getRadius() * look * 6;
		} else {			
			newPos.y = pos.y + Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;
		}

		UnityHelpers.SetCameraTransformation(newPos, look, up);
	}
}
