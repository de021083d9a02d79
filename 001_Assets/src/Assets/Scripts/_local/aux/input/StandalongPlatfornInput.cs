/*
 * Abstract camera input whose enabled flag follows NavigationManager's navigation-mode flag. It
 * subscribes to the change event in Start and unsubscribes in OnDestroy, so it only reacts to
 * changes made after Start has run.
 */
using UnityEngine;

namespace InteractiveCamera
{
	public abstract class StandalongPlatfornInput : Input
	{
		protected StandalongPlatfornInput() {}

		protected override void Start()
		{
			base.Start();
			NavigationManager.OnIsThisNavigationModeWasChanged += CheckActivity;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			NavigationManager.OnIsThisNavigationModeWasChanged -= CheckActivity;
		}

		private void CheckActivity()
		{
			enabled = NavigationManager.IsThisNavigationMode;
		}
	}
}
