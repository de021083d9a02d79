/*
 * Prepares a viewer with a cloud project already open in 3D and in its notifier room. Open copies
 * the shipped demo project into the viewer's Persistent folder under the bucket's name, writes the
 * bucket into its properties, starts the viewer, logs in and waits for the notifier connection. It
 * then calls Restart, which quits and restarts the viewer with settings that open that project in
 * 3D, and waits until the client is in the room. NewProcess and NewServiceLink clear static
 * singletons by reflection, so a start within the same test process behaves like a fresh process.
 * Quit tears down the notifier client, then the service link, then the start.
 */
using System;
using System.IO;
using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;

namespace Program.Tests.Collaboration
{
	// The README's start with a cloud project open in 3D: the cloud stand-in and the viewer signed in as bo, the working
	// folder holding the copy of cloud project "bucket-share" that a sync leaves there (the shipped demo project, its
	// bucket in its properties), opened by its path (fileToOpenUrl=, as viewer.config's ProjectToOpen gives it); its
	// notifier client joins the project's room.
	static class ShareStart
	{
		/// <summary>
		/// Used as the room name, the file name and the project property, so all three agree.
		/// </summary>
		public const string Bucket = "bucket-share";

		public static CloudStart Open()
		{
			NewProcess();
			var start = new CloudStart();
			var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "StreamingAssets", "demo_project");
			var copy = Path.Combine(start.ViewerFolder, "Persistent");	// <bucket>.vimproj and its folder, as the sync writes them
			foreach (var f in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
			{
				// The +5 drops the separator and the four letters of demo from the relative path.
				// A shipped demo.vimproj becomes bucket-share.vimproj, and demo/x becomes
				// bucket-share/x, so every shipped path must start that way.
				var dst = Path.Combine(copy, Bucket + f.Substring(shipped.Length + 5));	// demo.vimproj, demo/...
				Directory.CreateDirectory(Path.GetDirectoryName(dst));
				// File.Copy without overwrite throws if the destination already exists, so the
				// Persistent folder must not hold an earlier copy.
				File.Copy(f, dst);
			}
			var project = Path.Combine(copy, Bucket + ".vimproj");
			// The bucket property is written and the project closed before the viewer starts, so
			// the viewer opens it with the bucket already set.
			using (var p = vib.Project.Open(project))
				p.Prj4_PropSet(vib.db.ProjectPropType.Project_Bucket, Bucket);
			start.StartViewer();
			CloudStart.LogIn("bo@example.org", "secret");
			// signed in, its notifier client is connected (quit while connecting, its connection would stay open)
			Program.Tests.Service.ServiceLinkTests.RunUntil(() => start.Cloud.Notifier.Actors().Any(), 10000);
			// The first run only logs in; the restart is what opens the project and joins its
			// room.
			Restart(start);
			return start;
		}

		/// <summary>The viewer quits (its notifier client leaves: the stand-in closes its connection) and starts again,
		/// opening the project in 3D and joining its room.</summary>
		public static void Restart(CloudStart start)
		{
			var project = Path.Combine(start.ViewerFolder, "Persistent", Bucket + ".vimproj");
			aux.Singleton<NetworkControl>.Instance.OnAppQuit();
			// Waiting up to 10 s until the server no longer lists this account leaves the
			// restarted viewer's actor as its only one, which ActorId's Single needs.
			Program.Tests.Service.ServiceLinkTests.RunUntil(() => !start.Cloud.Notifier.Actors().Any(a => a.Account.Email == "bo@example.org"), 10000);
			// Cleared before StartViewer so the new start creates its own notifier client.
			NewProcess();
			start.StartViewer(10, null, "<setting name=\"ProjectToOpen\">" + project + "</setting>"
				+ "<setting name=\"AfterLoadingSceneMode\">Mode3d</setting>");
			Program.Tests.Service.ServiceLinkTests.RunUntil(() => CloudStart.State == "SELECT_NAVIGATION_MODE_SCREEN", 20000);
			// The wait of up to 20 s for this screen, and the click on its next button, both come
			// before the client is expected in the room.
			CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("ui.screens.SelectNavigationModeScreen"), "nextButton"));
			var client = aux.Singleton<NetworkControl>.Instance.Client;
			// Ready alone is not enough; the room name must also be the bucket.
			Program.Tests.Service.ServiceLinkTests.RunUntil(() => client.IsReady && client.RoomName == Bucket, 10000);
		}

		// a new viewer process has no notifier client yet (the last start's stays the static one)
		internal static void NewProcess()
		{
			// Sets the static Instance property to null through reflection.
			typeof(amazon.lib.Notifier.NetworkBaseClient).GetProperty("Instance").SetValue(null, null);
		}

		// a new viewer process has no service link yet (the ended one's went with it)
		internal static void NewServiceLink()
		{
			// Replaces the private static singleton with a new ServiceClient and nulls
			// ViewerMaster's instance, both through reflection.
			typeof(DorviLin.ServiceClient).GetField("singleton", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, new DorviLin.ServiceClient());
			typeof(DorviLin.ViewerMaster).GetProperty("instance").SetValue(null, null);
		}

		/// <summary>The viewer quits (its notifier client leaves, its project lock and service link end), then the
		/// stand-in stops: the next start is a new process.</summary>
		public static void Quit(CloudStart start)
		{
			// The notifier client quits first and its static instance is cleared, then the service
			// link quits and is reset, and only then is the start disposed.
			aux.Singleton<NetworkControl>.Instance.OnAppQuit();
			NewProcess();
			DorviLin.ViewerMaster.OnAppQuit();
			NewServiceLink();
			start.Dispose();
			Program.Tests.Viewer.FreshStart.ClearStaticEvents();	// what the ended process's objects left on static events goes with it
		}
	}
}
