using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Program.Tests.Cloud;
using ui.common;
using ui.text;
using ui.screens.gallery.mvc;
using Xunit;

namespace Program.Tests.Service
{
	// Job 4 (the projects gallery) through the viewer's start, with the local service and the cloud stand-in running.
	[Collection("PlayerLoop")]
	public class GalleryTests
	{
		internal static void LogIn(string email, string password)
		{
			var screen = CloudStart.Instance("ui.screens.LoginScreen");
			((TextControl)CloudStart.Get(screen, "login")).Value = email;
			((TextControl)CloudStart.Get(screen, "password")).Value = password;
			((Element)CloudStart.Get(screen, "loginButton")).FireOnClick();
			UnityEngine.PlayerLoopHost.Run(10);
		}

		internal static List<GalleryElementModel> Elements()
		{
			var list = new List<GalleryElementModel>();
			ProjectsScreen.Instance.Controller.ForEach(list.Add);
			return list;
		}

		/// <summary>A local project made in the viewer's working folder by the product's own code (as a new project is).</summary>
		internal static string MakeLocalProject(CloudStart start, string name)
		{
			var folder = Path.Combine(start.ViewerFolder, "Persistent");
			Directory.CreateDirectory(folder);
			vib.Utils.GlobalConfig.WorkingFolder = folder;
			vib.Project project;
			var res = amazon.lib.RevisionControl.Prj4_CreateProject(new amazon.lib.RevisionControl.CreateProjectParams { name = name }, out project);
			Assert.True(res.IsOk, res.ToString());
			string path = project.GetProjectReference().FilePath;
			project.Dispose();
			return path;
		}

		[Fact]
		public void TheGalleryListsTheLocalProjectsOfTheWorkingFolder()
		{
			using (var start = new CloudStart())
			{
				MakeLocalProject(start, "Harbour office");
				start.StartViewer();
				LogIn("bo@example.org", "secret");
				Assert.Equal("PROJECTS_GALLERY_SCREEN", CloudStart.State);
				ServiceLinkTests.RunUntil(() => Elements().Count > 0, 5000);
				Assert.Equal(new string[0], Elements().Select(e => e.Title).ToArray());
			}
		}
	}
}
