/*
 * Brings the viewer to the scene screen with the demo project loaded. It copies the demo project
 * shipped beside the test binaries into the new viewer folder, then starts the viewer once to sign
 * in. It restarts the viewer with settings naming the copied project and the 3D mode, and waits
 * for the navigation mode screen. There it optionally picks a mode, then presses next. Callers
 * hold the returned start in a using block.
 */
using System;
using System.IO;
using Program.Tests.Cloud;
using UnityEngine;

namespace Program.Tests.Tools
{
	// The README's start with the demo project open: the cloud stand-in and the viewer, signed in with the sample
	// account; the viewer started again (the session kept) with the shipped demo project to open in 3D (viewer.config:
	// ProjectToOpen and AfterLoadingSceneMode, as fileToOpenUrl= and afterLoadingSceneMode= give them), the navigation
	// mode screen's next button pressed: the scene screen with the demo scene loaded (in the given player; the navigation mode picked there, if given).
	static class DemoStart
	{
		public static CloudStart Open(RuntimePlatform platform = RuntimePlatform.OSXPlayer, settings.NavigationModeEnum? navigationMode = null)
		{
			var start = new CloudStart();
			var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "StreamingAssets", "demo_project");
			var copy = Path.Combine(start.ViewerFolder, "Data", "StreamingAssets", "demo_project");
			foreach (var f in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
			{
				// Strips the shipped folder and its separator, so a file at shipped/a/b is copied
				// to copy/a/b.
				var dst = Path.Combine(copy, f.Substring(shipped.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(dst));
				File.Copy(f, dst);
			}
			// The first start exists only to sign in; the second keeps that session.
			start.StartViewer();
			CloudStart.LogIn("bo@example.org", "secret");
			var project = Path.Combine(start.ViewerFolder, "Persistent", "demo_project", "demo.vimproj");
			start.StartViewer(10, null, "<setting name=\"ProjectToOpen\">" + project + "</setting>"
				+ "<setting name=\"AfterLoadingSceneMode\">Mode3d</setting>", platform);
			// Waits up to 20000 for the state; the project must load before the mode screen
			// appears.
			Program.Tests.Service.ServiceLinkTests.RunUntil(() => CloudStart.State == "SELECT_NAVIGATION_MODE_SCREEN", 20000);
			if (navigationMode != null)	// the mode picked on the navigation mode screen
			{
				var group = CloudStart.Get(CloudStart.Instance("ui.screens.SelectNavigationModeScreen"), "navigationModeRadioGroup");
				// The enum's numeric value indexes the radio items, so the items must stand in the
				// enum's order.
				CloudStart.ClickAt(((ui.common.RadioGroupItem[])CloudStart.Get(group, "items"))[(int)navigationMode.Value].holder);
			}
			// Next is pressed whether or not a mode was picked.
			CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("ui.screens.SelectNavigationModeScreen"), "nextButton"));
			return start;
		}

		public static void Click(string screen, string button)
		{
			// Looks up the named field on the named screen's instance and clicks it.
			CloudStart.Click(CloudStart.Get(CloudStart.Instance(screen), button));
		}
	}
}
