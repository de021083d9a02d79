using System;
using System.IO;
using ui.common;
using UnityEngine;
using Xunit;
using Program.Tests.Service;
using static Program.Tests.Settings.ViewerHost;

namespace Program.Tests.Settings
{
	// The working folder: the settings' browse button opens the system's folder dialog (its stand-in answers
	// with the path this test gives it); the chosen folder goes to ProjectOpener.ChangeWorkingFolder, which asks the
	// local service (connected, ValidateUNC), copies the working folder there, keeps it for the next start and quits.
	[Collection("PlayerLoop")]
	public class WorkingFolderTests
	{
		readonly ServiceStandIn service;

		public WorkingFolderTests(ServiceStandIn service)
		{
			this.service = service;
		}

		static void Browse(string answer)
		{
			var answers = Path.Combine(Path.GetTempPath(), "folder-answers-" + Guid.NewGuid().ToString("N") + ".txt");
			File.WriteAllText(answers, answer + "\n");
			Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", answers);
			try
			{
				Get<ToggleButton>(Find<SuperTopToolbar>(), "preferences").FireOnClick();
				PlayerLoopHost.Run(2);
				var general = Find<ui.screens.SettingsWindow>().GetComponentInChildren<ui.screens.GeneralSettingsControler>();
				Get<Element>(Get<BrowseFolderController>(general, "workinFolderController"), "browseElement").FireOnClick();
			}
			finally
			{
				Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", null);
			}
		}

		// The working folder is the Windows player's (the macOS player's is its data folder, and it hides the row).
		static string StartConnected()
		{
			var data = NewDataFolder();
			Start(data, 10, RuntimePlatform.WindowsPlayer);
			Assert.True(ServiceLinkTests.RunUntil(() => DorviLin.ServiceClient.Singleton != null && DorviLin.ServiceClient.Singleton.IsConnected));
			return data;
		}

		// A new process after the quit (which ended the service link): no ViewerMaster or link yet, so the next start's
		// ViewerMaster.OnAwake connects again (the next tests' viewers find the link up).
		static void NewProcess()
		{
			var flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
			typeof(DorviLin.ServiceClient).GetField("singleton", flags).SetValue(null, new DorviLin.ServiceClient());
			typeof(DorviLin.ViewerMaster).GetProperty("instance").SetValue(null, null);
		}

		// the viewer's link to the service, its share app answering
		static bool Linked()
		{
			return DorviLin.ViewerMaster.instance != null && DorviLin.ViewerMaster.instance.appShare != null;
		}

		// The dialog's folder must exist (BrowseFolderController.IsPathValid): one that does not changes nothing. An
		// existing one is copied to and kept; the service is told to restart (it stops, as the code asks), and the next
		// start's viewer, finding none, starts the one the registry names.
		[Fact]
		public void AFolderChosenInTheDialogBecomesTheWorkingFolderOfTheNextStart()
		{
			var data = StartConnected();
			var before = vib.Utils.GlobalConfig.WorkingFolder;
			try
			{
				Directory.CreateDirectory(before);
				File.WriteAllText(Path.Combine(before, "kept.txt"), "a project's file");

				Browse(Path.Combine(Path.GetTempPath(), "no-such-folder-" + Guid.NewGuid().ToString("N")));
				PlayerLoopHost.Run(10);
				Assert.False(PlayerLoopHost.HasQuit);
				Assert.Equal(before, vib.Utils.GlobalConfig.WorkingFolder);

				var target = Path.Combine(Path.GetTempPath(), "working-" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(target);
				Browse(target);

				Assert.True(ServiceLinkTests.RunUntil(() => PlayerLoopHost.HasQuit, 20000));
				Assert.Equal(target, vib.Utils.GlobalConfig.WorkingFolder);
				Assert.Equal("a project's file", File.ReadAllText(Path.Combine(target, "kept.txt")));

				Assert.True(service.Stopped(30000));	// as it was told (under load after the quit): the next start starts one
				vib.Utils.GlobalConfig.WorkingFolder = null;	// the next start (a new process) reads it from the config
				NewProcess();
				Start(data, 10, RuntimePlatform.WindowsPlayer);
				Assert.Equal(target, vib.Utils.GlobalConfig.WorkingFolder);
				Assert.True(ServiceLinkTests.RunUntil(Linked, 30000));	// to the service the registry names, which the viewer started
			}
			finally
			{
				vib.Utils.GlobalConfig.SetWindowsWorkingFolder(before);	// the machine's config, as it was
				// the service the viewer started stops as the job stops one (linked again if its start outlasted the viewer's
				// wait), and the stand-in's runs again for the tests after this one
				if (!ServiceLinkTests.RunUntil(Linked, 30000))
				{
					NewProcess();
					DorviLin.ViewerMaster.OnAwake();
				}
				if (ServiceLinkTests.RunUntil(Linked, 30000))
					DorviLin.ViewerMaster.instance.onExitServiceAndStartViewer();
				ServiceLinkTests.RunUntil(() => !DorviLin.ServiceClient.Singleton.IsConnected);
				NewProcess();
				service.Start();
			}
		}
	}
}
