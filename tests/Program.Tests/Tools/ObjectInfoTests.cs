using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Tools
{
	// Job 15's object info through the start with the demo project open in 3D (navigation mode Revit: the mouse turns
	// the view only with a button held): a double click on an object in the view (Scene2) selects it, the object info
	// (ToolTip) loads its properties from the project's props.db and its panel shows them: the object's name, then each
	// group's rows. A click on empty space deselects it: the panel hides, the 3D screen stays.
	[Collection("PlayerLoop")]
	public class ObjectInfoTests
	{
		internal static void Click(Vector3 at, int clicks)
		{
			Input.mousePosition = at;
			PlayerLoopHost.Run(1);
			for (int i = 0; i < clicks; i++)
			{
				Input.HostPress(KeyCode.Mouse0);
				PlayerLoopHost.Run(1);
				Input.HostRelease(KeyCode.Mouse0);
				PlayerLoopHost.Run(1);
			}
			PlayerLoopHost.Run(2);
		}

		[Fact]
		public void ADoubleClickOnAnObjectShowsItsPropertiesAndAClickOnEmptySpaceHidesThem()
		{
			using (DemoStart.Open(navigationMode: settings.NavigationModeEnum.Revit))
			{
				var camera = aux.UnityHelpers.Camera3d;
				var tip = aux.Singleton<ToolTip>.Instance;
				var table = Object.FindObjectOfType<Description>();
				Assert.False(tip.descriptionPanel.enabled);

				Click(camera.WorldToScreenPoint(new Vector3(-4.8f, 1.7f, 0)), 2);	// Office 101's west face, the view's centre
				Assert.True(tip.descriptionPanel.enabled);
				Assert.Equal("Office 101", table.nameLabel.Value);
				var rows = table.scrollview.GetComponentsInChildren<DecriptionRow>().Select(r =>
					((ui.text.TextControl)CloudStart.Get(r, "key")).Value + " = " + ((ui.text.TextControl)CloudStart.Get(r, "value")).Value);
				Assert.Equal(new[] { "Object Name = Office 101", "Level = Level 1", "Area = 72.96 m2", "Name = Office 101",
					"Category = Rooms", "Building Name = Demo building", "Address = 1 Example Street" }, rows);

				Click(camera.WorldToScreenPoint(new Vector3(-4, 1.7f, 5.5f)), 1);	// past the building's north-west corner
				Assert.False(tip.descriptionPanel.enabled);
				Assert.Null(tip.SceneObject);
				Assert.Equal("SCENE_SCREEN", CloudStart.State);
			}
		}
	}
}
