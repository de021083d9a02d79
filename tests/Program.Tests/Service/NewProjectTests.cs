using System.IO;
using System.Linq;
using Program.Tests.Cloud;
using Xunit;

namespace Program.Tests.Service
{
	// Job 7 (a new project) through the viewer's start: the top toolbar's "new project" opens the new project screen;
	// a name, "local" and "create" make the project in the working folder, and it is the loaded one.
	[Collection("PlayerLoop")]
	public class NewProjectTests
	{
		[Fact]
		public void ANewLocalProjectIsMadeInTheWorkingFolderAndLoaded()
		{
			using (var start = new CloudStart())
			{
				GalleryTests.ForgetProjects();
				start.StartViewer();
				GalleryTests.LogIn("bo@example.org", "secret");
				var toolbar = CloudStart.Instance("SuperTopToolbar");
				((ui.common.Area)CloudStart.Get(toolbar, "projectMenuNewProject")).FireOnClick();
				UnityEngine.PlayerLoopHost.Run(5);
				Assert.Equal("NEW_PROJECT_SCREEN", CloudStart.State);

				var screen = CloudStart.Instance("ui5.NewProjectScreen");
				((UnityEngine.UI.InputField)CloudStart.Get(screen, "projectNameElement")).text = "Depot";
				var publishTo = CloudStart.Get(screen, "publishToGroup");
				publishTo.GetType().GetProperty("SelectedItemId").SetValue(publishTo, 2, null);	// local
				((UnityEngine.UI.Button)CloudStart.Get(screen, "createProjectButton")).onClick.Invoke();

				Assert.True(ServiceLinkTests.RunUntil(() => ProjectOpener.Instance.LoadedProject != null));
				Assert.Equal("Depot", ProjectOpener.Instance.LoadedProject.Title);
				Assert.True(Directory.Exists(Path.Combine(start.ViewerFolder, "Persistent", "P_Depot")));
				OpenProjectTests.CloseLoaded();
			}
		}
	}
}
