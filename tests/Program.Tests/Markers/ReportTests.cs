/*
 * Finds the reporting button on the tracker toolbar and checks what it does in two settings. On
 * the cloud project, the URL given to Application.OpenURL is caught from the log, and the handler
 * is removed in finally so it does not outlive the test. On the demo project, the test only checks
 * that the button is Passive.
 */
using System;
using Program.Tests.Cloud;
using Program.Tests.Collaboration;
using Program.Tests.Tools;
using UnityEngine;
using Xunit;

namespace Program.Tests.Markers
{
	// Reporting through the start: the issue tracker toolbar's reporting button opens the project's report page on the
	// cloud's site (Application.OpenURL); the in-app report screen (GUIReporting, REPORTING_SCREEN) is reached by no
	// element of this version (no FeaturesController change names REPORTING_SCREEN). The button is greyed on a local
	// project (no cloud project to report on).
	[Collection("PlayerLoop")]
	public class ReportTests
	{
		static ui.common.Area ReportingButton()
		{
			return (ui.common.Area)CloudStart.Get(CloudStart.Get(aux.Singleton<IssueTrackerScreen>.Instance, "toolbar"), "reportingButton");
		}

		[Fact]
		public void TheReportingButtonOpensTheCloudProjectsReportPage()
		{
			var start = ShareStart.Open();
			string opened = null;
			// Substring(21) drops the "Application.OpenURL: " prefix, which is 21 characters long,
			// and keeps the URL.
			Application.LogCallback onLog = (message, stack, type) => { if (message.StartsWith("Application.OpenURL: ")) opened = message.Substring(21); };
			Application.logMessageReceived += onLog;
			try
			{
				CloudStart.Click(ReportingButton());
				Assert.Equal(start.Cloud.Url + "/projects/" + ShareStart.Bucket + "/reports/create", opened);
			}
			finally
			{
				Application.logMessageReceived -= onLog;
				ShareStart.Quit(start);
			}
		}

		[Fact]
		public void OnTheLocalDemoProjectTheReportingButtonIsGreyed()
		{
			using (DemoStart.Open())
				Assert.True(ReportingButton().Passive);
		}
	}
}
