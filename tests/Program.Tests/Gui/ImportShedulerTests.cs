/*
 * Runs the GUI's import scheduler without its WPF start. Each test builds projects in a fresh
 * temporary working folder, optionally signs in against a CloudStart server, and calls Begin on a
 * master made without its constructor. Results are read right after Begin returns: the ended
 * callback, CurrentState, lines caught from Log, and the Import records in WorkingFolderDB. The
 * constructor points the working folder and the log hook at the test. Dispose clears the user, the
 * server URL, the folder and the hook, so later tests start without them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using BribeRo;
using DorviLin;
using vib;
using Xunit;

namespace Program.Tests.Gui
{
	// The scheduled import: the GUI's ImportSheduler finds the CAD files of the working folder's projects whose
	// import is due (days and time of day), waits for one due within 15 minutes, and keeps its progress (the login
	// marker, errors) in the working folder's database. The GUI is WPF and does not run here: its master is made without
	// its WPF start (App.ShareGUI), and the working folder and project list path are set as App's start sets them.
	[Collection("PlayerLoop")]
	public class ImportShedulerTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets its own folder.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), "gui-shedule-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Log lines can arrive from other threads, so every read and write of the list takes its
		/// lock.
		/// </summary>
		readonly List<string> log = new List<string>();
		/// <summary>
		/// Kept so Dispose can unsubscribe the same delegate.
		/// </summary>
		readonly Action<string> onLog;

		public ImportShedulerTests()
		{
			Program.Tests.Viewer.FreshStart.ClearStaticEvents();	// the GUI is a process of its own: no viewer handlers
			GlobalConfigWorkingFolder(folder);
			onLog = line => { lock (log) log.Add(line); };
			global::Log.writeLogEvent += onLog;
		}

		public void Dispose()
		{
			global::Log.writeLogEvent -= onLog;
			vim.UserInfo.CurrentUser = null;
			amazon.lib.Web.ServerUrl = null;
			GlobalConfigWorkingFolder(null);
			// An IOException is ignored, so a file still held open does not fail the test.
			try { Directory.Delete(folder, true); } catch (IOException) { }
		}

		static void GlobalConfigWorkingFolder(string path)
		{
			// Both paths are set together, so the projects made by path and the scheduler's scan
			// see the same folder.
			vib.Utils.GlobalConfig.WorkingFolder = path;
			amazon.lib.RevisionControl.cloudProjectsPath = path;
		}

		// A project of the working folder with a CAD file imported on the days (bit n: DayOfWeek n) at a time of day.
		vib.Project.Cad ScheduledCad(string title, DateTime at, int days = 0x7f | AppShareGUIMaster.ImportSheduler.ActiveBit)
		{
			// The folder comes from the lowercased title; "Tower" gives MakeFilePath("tower").
			using (var project = vib.Project.OpenOrCreateFolderStorage(ProjectReference.MakeFilePath(title.ToLowerInvariant())))
			{
				project.initProjectV4(title, true);
				project.Prj4_createRevisionBranch(vib.db.ProjectBranchType.main, false, true); // an exported revision
				var cad = project.Prj4_AddCad(new List<string> { title + ".rvt" });
				// time_of_day is the ticks since midnight of at. The CAD file path is only
				// recorded; the file is not created.
				cad.ImportLocalUpdate(new vim.ImportLocalLocation { cad_id = "Revit", cad_file_path = Path.Combine(folder, title + ".rvt"), days_of_week = days, time_of_day = at.TimeOfDay.Ticks }, true);
				return cad;
			}
		}

		static AppShareGUIMaster Master()
		{
			// GetUninitializedObject skips every constructor, so all fields keep their default
			// values except usr, set next.
			var master = (AppShareGUIMaster)FormatterServices.GetUninitializedObject(typeof(AppShareGUIMaster));
			master.usr = new Usr();
			return master;
		}

		List<vib.db.Import> Records()
		{
			var records = new List<vib.db.Import>();
			using (var db = new WorkingFolderDB())
				db.try_transaction_rollback(dbc => { records.AddRange(dbc.Table<vib.db.Import>().ToList()); return amazon.lib.ResultInfo.Ok; });
			return records;
		}

		static void SignIn(Cloud.CloudStart start)
		{
			Viewer.FreshStart.ClearStaticEvents(); // a GUI process has none of the viewer's handlers
			amazon.lib.Web.ServerUrl = start.Cloud.Url;
			vim.ServerNode region = null;
			amazon.lib.ResultInfo res;
			string error;
			// Signs in against the test server; region is filled through ref, and the result must
			// be Ok.
			amazon.lib.RevisionControl.Login("bo@example.org", "secret".ToCharArray(), ref region, out res, out error);
			Assert.True(res.IsOk, res.ToString());
		}

		[Fact]
		public void AnImportDueInTenMinutesIsWaitedForItsWholeSpan()
		{
			using (var start = new Cloud.CloudStart())
			{
				SignIn(start);
				// Due ten minutes ahead, inside the 15-minute window the scheduler waits for.
				ScheduledCad("Tower", DateTime.Now.AddMinutes(10));
				bool ended = false;
				var sheduler = new AppShareGUIMaster.ImportSheduler(Master(), () => ended = true);

				sheduler.Begin();

				Assert.False(ended, string.Join("\n", log));
				Assert.Equal(AppShareGUIMaster.ImportSheduler.State.timeout, sheduler.CurrentState);
				string sleep;
				lock (log) sleep = log.Last(l => l.Contains("ImportSheduler.doSleep"));
				// Takes the number between "doSleep " and "sec". Ten minutes is 600 s; the range
				// allows a few seconds already spent and some slack.
				double seconds = double.Parse(System.Text.RegularExpressions.Regex.Match(sleep, @"doSleep (\S+)sec").Groups[1].Value);
				Assert.InRange(seconds, 590, 602);
			}
		}

		// After a long time off (the last run's marker hours old) the missed imports are skipped: an error says so and
		// the marker moves to 30 minutes ago; a CAD file whose schedule is not active is not imported at all.
		[Fact]
		public void ALongOfflinePeriodIsSkippedAndAnInactiveScheduleIsNotRun()
		{
			using (var start = new Cloud.CloudStart())
			{
				SignIn(start);
				// An hour overdue, and without ActiveBit, so this schedule is inactive.
				ScheduledCad("Depot", DateTime.Now.AddMinutes(-60), 0x7f);
				using (var db = new WorkingFolderDB())
					db.try_transaction_commit(dbc => { dbc.Insert(new vib.db.Import { type = vib.db.ImportRecordType.login, date = DateTime.Now.AddHours(-3) }); return amazon.lib.ResultInfo.Ok; });
				bool ended = false;
				var sheduler = new AppShareGUIMaster.ImportSheduler(Master(), () => ended = true);

				sheduler.Begin();

				Assert.True(ended);
				var records = Records();
				var skipped = records.Single(r => r.type == vib.db.ImportRecordType.error);
				Assert.Equal(-21, skipped.result);
				// The inactive schedule yields no task record.
				Assert.DoesNotContain(records, r => r.type == vib.db.ImportRecordType.task);
				var marker = records.Single(r => r.type == vib.db.ImportRecordType.login);
				Assert.InRange(marker.date, DateTime.Now.AddMinutes(-1), DateTime.Now);
			}
		}

		// Signed out (no stored session), a run that was set up before ends at once and records why.
		[Fact]
		public void WithNoSessionTheRunEndsAndRecordsTheMissingLogin()
		{
			// No SignIn here, so no session is stored.
			ScheduledCad("Tower", DateTime.Now.AddMinutes(10));
			using (var db = new WorkingFolderDB())
				db.try_transaction_commit(dbc => { dbc.Insert(new vib.db.Import { type = vib.db.ImportRecordType.login, date = DateTime.Now }); return amazon.lib.ResultInfo.Ok; });
			bool ended = false;
			var sheduler = new AppShareGUIMaster.ImportSheduler(Master(), () => ended = true);

			sheduler.Begin();

			Assert.True(ended);
			Assert.Equal(AppShareGUIMaster.ImportSheduler.State.ended, sheduler.CurrentState);
			var error = Records().Single(r => r.type == vib.db.ImportRecordType.error);
			Assert.Equal("Not login", error.result_info);
		}

		// The task of a CAD file names its project's folder (the import re-opens the project by it) and is keyed by
		// project and CAD file, so two CAD files of one project are two tasks.
		[Fact]
		public void ATaskNamesItsProjectAndCadFile()
		{
			ScheduledCad("Tower", DateTime.Now);
			using (var project = vib.Project.Open(ProjectReference.MakeFilePath("tower"), null, false, false))
			{
				// A second CAD file of the same project, with no cad_id or schedule.
				project.Prj4_AddCad(new List<string> { "Tower-MEP.rvt" }).ImportLocalUpdate(new vim.ImportLocalLocation { cad_file_path = Path.Combine(folder, "Tower-MEP.rvt") }, true);
				var cads = project.Prj4_GetCads(null);
				var first = new AppShareGUIMaster.ImportTaskDefine(DateTime.Now, cads[0]);
				var second = new AppShareGUIMaster.ImportTaskDefine(DateTime.Now, cads[1]);

				// Passing folderName back through MakeFilePath must give the project's own path.
				Assert.Equal(ProjectReference.MakeFilePath("tower"), ProjectReference.MakeFilePath(first.folderName));
				Assert.Equal("Tower", first.project_title);
				Assert.Equal(Path.Combine(folder, "Tower.rvt"), first.cad_file_path);
				Assert.NotEqual(first.key, second.key);
			}
		}
	}
}
