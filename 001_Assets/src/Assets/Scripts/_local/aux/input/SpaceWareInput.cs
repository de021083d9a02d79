/*
 * Passes SpaceWare events to the advanced camera, and is enabled everywhere except Android and
 * iPhone. An event is dropped when navigation mode is off and either there is no scene root or the
 * current screen is not navigation-compatible.
 */
using GameEvents;
using ui.screens;
using UnityEngine;

public class SpaceWareInput : InteractiveCamera.Input
{
	protected override void Awake()
	{
		base.Awake();
		enabled = Application.platform != RuntimePlatform.Android
			&& Application.platform != RuntimePlatform.IPhonePlayer;
	}

	protected override void Start()
	{
		base.Start();
		Events.Subscribe<SpaceWareEvent>(OnSpaceWareEvent);
	}

	public void OnSpaceWareEvent(SpaceWareEvent ev)
	{
		if (!NavigationManager.IsThisNavigationMode)
		{
			if (Scene.vimRoot == null
				|| !NavigationManager.IsThisNavigationCompatibleState)
			{
				return;
			}
		}

		advancedCamera.InjectSpaceWare(ev);
	}
}
