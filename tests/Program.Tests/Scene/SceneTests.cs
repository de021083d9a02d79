/*
 * Drives the viewer end to end through SceneStart. Each test boots a fresh start on the demo
 * project and waits on FeaturesController state names with RunUntil. It presses UI elements read
 * through reflection, then feeds host-driven Input (key presses, mouse position, touches) frame by
 * frame through PlayerLoopHost. The camera rig's motion is checked against values computed from
 * the camera's own settings. The PlayerLoop collection runs these tests one at a time because the
 * player loop is static. Within each test a state must be reached before its screen's objects are
 * looked up.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Program.Tests.Scene
{
	// The 3D scene and navigation through the viewer's start: the shipped demo project (two levels of
	// slabs, walls and rooms) opened as fileToOpenUrl= opens it, its scene built by SceneBuilder2 on the StreamVIM
	// stand-in, then the navigation mode picked and the camera moved with the host's keys and mouse.
	[Collection("PlayerLoop")]
	public class SceneTests
	{
		// The 3D button of the top toolbar, as a user presses it in the sheets gallery a fresh project opens in.
		static void Press3d()
		{
			// The button is the toolbar's private mode3d field, read by reflection; its click
			// handler is fired directly rather than through a pointer event.
			var toolbar = UnityEngine.Object.FindObjectOfType<SuperTopToolbar>();
			((ui.common.Area)SceneStart.Get(toolbar, "mode3d")).FireOnClick();
		}

		static void OpenInto3d(SceneStart start, string project)
		{
			start.StartViewer(project);
			// The state name is passed as the failure message, so a timeout shows where the start
			// stalled.
			Assert.True(SceneStart.RunUntil(() => Singleton.Opener.LoadedProject != null && SceneStart.State == "SHEETS_GALLERY_SCREEN"), SceneStart.State);
			Press3d();
		}

		static class Singleton
		{
			public static ProjectOpener Opener { get { return aux.Singleton<ProjectOpener>.Instance; } }
		}

		[Fact]
		public void OpeningTheDemoProjectBuildsItsSceneAtTheHomeViewPoint()
		{
			using (var start = new SceneStart())
			{
				OpenInto3d(start, start.DemoProject);
				// The gallery moves on to the navigation mode screen once the scene has loaded, so
				// reaching that state means the load finished.
				Assert.True(SceneStart.RunUntil(() => SceneStart.State == "SELECT_NAVIGATION_MODE_SCREEN"), SceneStart.State);

				Assert.Equal("Demo building", Singleton.Opener.LoadedProject.Title);
				Assert.True(SceneBuilder2.Instance.IsSceneLoaded);
				// The names come back level by level in the project's order, so any change to the
				// load order fails this check.
				Assert.Equal(new[] { "Slab L1", "Wall North L1", "Wall South L1", "Office 101", "Slab L2", "Wall North L2", "Meeting 201" },
					SceneBuilder2.Instance.GetAllObjects().Select(o => o.def.name).ToArray());
				var screen = UnityEngine.Object.FindObjectOfType<ui.screens.SelectNavigationModeScreen>();
				Program.Tests.Cloud.CloudStart.ClickAt((ui.common.Area)SceneStart.Get(screen, "nextButton"));
				// Two frames let the click take effect and the state change to the scene screen.
				PlayerLoopHost.Run(2);
				Assert.Equal("SCENE_SCREEN", SceneStart.State);
				// the camera stands at the project's home view point
				Assert.True((aux.UnityHelpers.Camera3d.transform.position - new Vector3(-12, 1.7f, 0)).magnitude < 1e-3f, aux.UnityHelpers.Camera3d.transform.position.ToString());
				// The camera faces +x from x = -12, which must hold to within 0.1 degree.
				Assert.True(Vector3.Angle(aux.UnityHelpers.Camera3d.transform.forward, Vector3.right) < 0.1f, aux.UnityHelpers.Camera3d.transform.forward.ToString());

				// the colliders answer from their geometry: straight down from above, the upper room's top, which
				// carries its properties from props.db
				SceneBuilder2.RaycastHitObj hit;
				// A ray from (0, 10, 0) straight down first meets Meeting 201's top at distance
				// 4.2, so that top lies at y = 10 - 4.2 = 5.8.
				Assert.True(SceneBuilder2.Instance.Raycast(new Ray(new Vector3(0, 10, 0), Vector3.down), out hit, 100f));
				var obj = (SceneBuilder2.Obj)hit.obj;
				Assert.Equal("Meeting 201", obj.GetColliderDef().name);
				Assert.Equal(4.2f, hit.distance, 3);
				string level;
				// GetProperty reports through its bool whether the property was found, so the
				// lookup must succeed before the value is compared.
				Assert.True(obj.GetProperty("Level", out level));
				Assert.Equal("Level 2", level);
			}
		}

		// A drag across the touch screen (the host's touches) in one frame: fingers each moved by delta pixels.
		static void Drag(Vector2 delta, int fingers)
		{
			var touches = new Touch[fingers];
			for (int i = 0; i < fingers; i++)
				touches[i] = new Touch { fingerId = i, phase = TouchPhase.Moved, position = new Vector2(200 + 100 * i, 300) + delta, deltaPosition = delta };
			Input.touches = touches;
			PlayerLoopHost.Run(1);
			// The touches are cleared after one frame so the drag is not repeated on later frames.
			Input.touches = new Touch[0];
		}

		[Fact]
		public void OnATouchDeviceADragMovesAndTurnsTheCamera()
		{
			using (var start = new SceneStart())
			{
				// Android as the platform sends the start down the touch-input path.
				start.StartViewer(start.DemoProject, null, RuntimePlatform.Android);
				Assert.True(SceneStart.RunUntil(() => Singleton.Opener.LoadedProject != null && SceneStart.State == "SHEETS_GALLERY_SCREEN"), SceneStart.State);
				Press3d();
				// a touch device has no navigation mode screen: the scene opens with the touch camera input on
				Assert.True(SceneStart.RunUntil(() => SceneStart.State == "SCENE_SCREEN"), SceneStart.State);
				PlayerLoopHost.Run(2);
				// Two frames after the scene screen appears give the touch input time to be
				// enabled before it is checked.
				Assert.True(UnityEngine.Object.FindObjectOfType<TouchCameraInput>().enabled);

				// two fingers dragged up an eighth of the screen's height: the camera flies forward by half its speed
				// (the touch axis: 4 per screen) for the frame's time, once
				var camera = aux.Singleton<AdvancedCamera>.Instance;
				var rig = SceneStart.Rig;
				var before = rig.position;
				Drag(new Vector2(0, Screen.height / 8f), 2);
				// The touches were cleared after the drag's frame, so these later frames add no
				// motion and the whole move must equal one frame's step.
				PlayerLoopHost.Run(2);
				float step = 0.5f * camera.ClampSpeed(camera.flySpeedNormal.maxForwardSpeed * camera.ConstantSpeedFactor) * Time.deltaTime;
				var forward = aux.UnityHelpers.Camera3d.transform.forward;
				var moved = rig.position - before;
				Assert.True((moved - forward * step).magnitude < 1e-3f, moved + " for " + forward * step);

				// one finger dragged right a tenth of the screen's width: the body's look turns to 18 degrees (180 per
				// screen width) x the user's mouse sensitivity, by the frame's share of the inertia (0.2 x the user's
				// inertia) in a frame, and closer than 5.1 degrees it stops smoothing and takes the target
				float yaw = rig.eulerAngles.y;
				Drag(new Vector2(Screen.width / 10f, 0), 1);
				// Sixty frames at 0.05 s give three seconds for the smoothed turn to reach its
				// target.
				PlayerLoopHost.Run(60);
				var user = SettingsService.Instance.CurrentSettings;
				float target = 18 * user.MouseSensitivity;
				// The turn is compared to two decimal places, and DeltaAngle keeps a wrap past 360
				// from counting as a large turn.
				Assert.Equal(target, Mathf.DeltaAngle(yaw, rig.eulerAngles.y), 2);
			}
		}

		// The failed load asks on the progress screen (its user interaction: the failure, naming the file): Cancel ends
		// the load with no scene (the code's view of a project without one), the 3D button tries again; Continue tries
		// again too: asked again while the file is missing, the scene is loaded once it is back.
		[Fact]
		public void AProjectWhoseSceneFileIsMissingTellsWhichFileAndContinueTriesAgain()
		{
			using (var start = new SceneStart())
			{
				var scene = Path.Combine(Path.GetDirectoryName(start.DemoProject), "demo", ".scene", "viewer", "scene");
				// Moving the file aside rather than deleting it keeps it available to restore at
				// the Continue step.
				File.Move(scene, scene + ".away");
				OpenInto3d(start, start.DemoProject);
				var progress = UnityEngine.Object.FindObjectOfType<ui.screens.ProgressScreenController>();
				var ask = (ui.common.UserInteractionController)SceneStart.Get(progress, "userInteraction");
				var message = (ui.common.Element)SceneStart.Get(ask, "messageElement");
				// The question shows once the load has failed, so DoesSomethingHappen becomes
				// true.
				Assert.True(SceneStart.RunUntil(() => ask.DoesSomethingHappen), SceneStart.State);
				Assert.Contains("Could not find file", message.Title);
				Assert.Contains(scene, message.Title);
				Assert.Equal("PROGRESS_SCREEN", SceneStart.State);
				// Twenty more frames check that the load keeps waiting for an answer rather than
				// moving on.
				PlayerLoopHost.Run(20);
				Assert.Equal("PROGRESS_SCREEN", SceneStart.State);

				Program.Tests.Tools.LayersTests.ClickAt((ui.common.Element)SceneStart.Get(ask, "cancelElement"));	// each clicked at its place
				// the code's way for a project with no scene: the scene screen with the issue tracker open
				Assert.True(SceneStart.RunUntil(() => SceneStart.State == "SCENE_SCREEN" && progress.Minimized), SceneStart.State);
				Assert.False(ask.DoesSomethingHappen);
				// Once cancelled there is no SceneBuilder2 instance, which is how the code
				// represents a project without a scene.
				Assert.Null(SceneBuilder2.Instance);
				Assert.True(aux.Singleton<IssueTrackerScreen>.Instance.Visible);

				// Pressing 3D again starts a new load, which fails on the same missing file and
				// asks again.
				Press3d();
				Assert.True(SceneStart.RunUntil(() => ask.DoesSomethingHappen), SceneStart.State);
				int asked = 0;
				// The handler counts only the question being shown, so asked == 1 means it was
				// hidden by OK and then shown again for the retry.
				ask.OnDoesSomethingHappenWasChanged += shown => asked += shown ? 1 : 0;	// the question shown anew
				Program.Tests.Tools.LayersTests.ClickAt((ui.common.Element)SceneStart.Get(ask, "okElement"));
				Assert.True(SceneStart.RunUntil(() => asked == 1 && ask.DoesSomethingHappen), SceneStart.State);
				Assert.Contains(scene, message.Title);
				Assert.Equal("PROGRESS_SCREEN", SceneStart.State);

				// With the file put back, the next OK retries and this time loads the scene.
				File.Move(scene + ".away", scene);
				Program.Tests.Tools.LayersTests.ClickAt((ui.common.Element)SceneStart.Get(ask, "okElement"));
				Assert.True(SceneStart.RunUntil(() => SceneStart.State == "SELECT_NAVIGATION_MODE_SCREEN"), SceneStart.State);
				Assert.True(SceneBuilder2.Instance.IsSceneLoaded);
			}
		}

		// The Revit mode of navigation: the navigation manager takes the mouse buttons held as the camera's way of moving: a
		// middle drag pans the view (the rig moves against the drag, it does not turn), Shift and a right drag turns it.
		[Fact]
		public void InTheRevitModeAMiddleDragPansAndAShiftRightDragTurns()
		{
			using (var start = new SceneStart())
			{
				OpenInto3d(start, start.DemoProject);
				Assert.True(SceneStart.RunUntil(() => SceneStart.State == "SELECT_NAVIGATION_MODE_SCREEN"), SceneStart.State);
				var screen = UnityEngine.Object.FindObjectOfType<ui.screens.SelectNavigationModeScreen>();
				// The radio items are reached through two private members in turn.
				var items = (ui.common.RadioGroupItem[])SceneStart.Get(SceneStart.Get(screen, "navigationModeRadioGroup"), "items");
				// Indexing by the enum's int value relies on the radio items being in the same
				// order as NavigationModeEnum.
				Program.Tests.Cloud.CloudStart.ClickAt(items[(int)settings.NavigationModeEnum.Revit].holder);
				PlayerLoopHost.Run(1);
				Program.Tests.Cloud.CloudStart.ClickAt((ui.common.Area)SceneStart.Get(screen, "nextButton"));
				// The pointer is placed at the screen's centre before the scene opens, so the
				// first reading of it is not taken as a move.
				Input.mousePosition = new Vector3(Screen.width / 2, Screen.height / 2, 0);
				PlayerLoopHost.Run(2);
				Assert.Equal("SCENE_SCREEN", SceneStart.State);
				Assert.Equal(settings.NavigationModeEnum.Revit, SettingsService.Instance.CurrentSettings.NavigationMode);

				var rig = SceneStart.Rig;
				var right = aux.UnityHelpers.Camera3d.transform.right;
				var before = rig.position;
				float yaw = rig.eulerAngles.y;
				Drag(KeyCode.Mouse2, new Vector3(40, 0, 0));
				var moved = rig.position - before;
				// A rightward drag moves the rig left, so its move along the camera's right must
				// be negative by more than 0.1.
				Assert.True(Vector3.Dot(moved, right) < -0.1f, moved.ToString());
				// Yaw unchanged to three places shows that a middle drag only pans.
				Assert.Equal(yaw, rig.eulerAngles.y, 3);

				// Shift is held across the whole drag, so the right drag is read as a turn.
				Input.HostPress(KeyCode.LeftShift);
				Drag(KeyCode.Mouse1, new Vector3(40, 0, 0));
				Input.HostRelease(KeyCode.LeftShift);
				// A right drag with Shift must turn the rig by more than one degree.
				Assert.True(Mathf.DeltaAngle(yaw, rig.eulerAngles.y) > 1f, rig.eulerAngles.ToString());
			}
		}

		static void Drag(KeyCode button, Vector3 by)
		{
			// Separate frames for the press, the move and the release let each be read in a frame
			// of its own; the 30 frames in between let the motion play out.
			Input.HostPress(button);
			PlayerLoopHost.Run(2);
			Input.mousePosition += by;
			PlayerLoopHost.Run(30);
			Input.HostRelease(button);
			PlayerLoopHost.Run(2);
		}

		[Fact]
		public void TheNavigationModePickedMovesAndTurnsTheCameraWithKeysAndMouse()
		{
			using (var start = new SceneStart())
			{
				OpenInto3d(start, start.DemoProject);
				Assert.True(SceneStart.RunUntil(() => SceneStart.State == "SELECT_NAVIGATION_MODE_SCREEN"), SceneStart.State);

				// pick Revit, then Game, and go on to the scene
				var screen = UnityEngine.Object.FindObjectOfType<ui.screens.SelectNavigationModeScreen>();
				var items = (ui.common.RadioGroupItem[])SceneStart.Get(SceneStart.Get(screen, "navigationModeRadioGroup"), "items");
				// Revit is picked first and then Game, so the test checks that the second pick
				// replaces the first before Next.
				Program.Tests.Cloud.CloudStart.ClickAt(items[(int)settings.NavigationModeEnum.Revit].holder);
				PlayerLoopHost.Run(1);
				Assert.Equal(settings.NavigationModeEnum.Revit, SettingsService.Instance.CurrentSettings.NavigationMode);
				Program.Tests.Cloud.CloudStart.ClickAt(items[(int)settings.NavigationModeEnum.Game].holder);
				Program.Tests.Cloud.CloudStart.ClickAt((ui.common.Area)SceneStart.Get(screen, "nextButton"));
				PlayerLoopHost.Run(2);
				Assert.Equal(settings.NavigationModeEnum.Game, SettingsService.Instance.CurrentSettings.NavigationMode);
				Assert.Equal("SCENE_SCREEN", SceneStart.State);
				// After Next this setting is false, so the screen is not shown again when 3D
				// opens.
				Assert.False(SettingsService.Instance.CurrentSettings.ShowNavigationModeOn3D);
				// the camera's turn from the mouse's way to the next button (Game: the mouse looks) settles
				var settled = Quaternion.identity;
				// The loop stops once the rotation stays the same across a frame, or after 300
				// frames; starting from identity makes it run at least once.
				for (int i = 0; i < 300 && aux.UnityHelpers.Camera3d.transform.rotation != settled; i++)
				{
					settled = aux.UnityHelpers.Camera3d.transform.rotation;
					PlayerLoopHost.Run(1);
				}

				// W held: each frame the camera flies forward by its speed times the frame's time
				var camera = aux.Singleton<AdvancedCamera>.Instance;
				var rig = SceneStart.Rig;
				Input.HostPress(KeyCode.W);
				PlayerLoopHost.Run(2);
				// This is the same step as in the touch test but without halving, because a held W
				// asks for full forward speed.
				float step = camera.ClampSpeed(camera.flySpeedNormal.maxForwardSpeed * camera.ConstantSpeedFactor) * Time.deltaTime;
				// A set, so each drawn position is counted once however many frames draw it.
				var drawnAt = new System.Collections.Generic.HashSet<Vector3>();
				for (int i = 0; i < 3; i++)
				{
					var before = rig.position;
					var forward = aux.UnityHelpers.Camera3d.transform.forward;	// the mouse's way to the next button turned it (Game: the mouse looks)
					PlayerLoopHost.Run(1);
					var moved = rig.position - before;
					Assert.True((moved - forward * step).magnitude < 1e-3f, moved + " for " + step + " along " + forward);
					// while the camera moves the 3D camera draws the objects (as streamed in) with their meshes, boxes of 24 vertices
					foreach (var d in PlayerLoopHost.Drawn.Where(d => d.camera != null && d.camera.name == "MainCamera"))
					{
						Assert.Equal(24, d.mesh.vertices.Length);
						// Transforming the origin by the draw matrix gives the object's drawn
						// position, which is compared below with the object centres.
						drawnAt.Add(d.matrix.MultiplyPoint3x4(Vector3.zero));
					}
				}
				var centers = SceneBuilder2.Instance.GetAllObjects().Select(o => new Vector3(o.def.position.x, o.def.position.y, o.def.position.z)).ToList();
				Assert.NotEmpty(drawnAt);
				// Every position MainCamera drew must be the centre of a scene object.
				Assert.All(drawnAt, p => Assert.Contains(p, centers));
				Input.HostRelease(KeyCode.W);
				PlayerLoopHost.Run(2);
				// After W is released and two frames pass, the position must hold over two more
				// frames, so no drift is left.
				var stopped = rig.position;
				PlayerLoopHost.Run(2);
				Assert.Equal(stopped, rig.position);

				// the right mouse button held and the mouse moved 20 pixels right: the body turns right towards
				// 20 x 0.1 (the mouse axis) x the camera's sensitivity x the user's mouse sensitivity degrees, smoothly
				// (it stops smoothing within 5.1 degrees: a quaternion dot of 0.999)
				float target = 20 * 0.1f * camera.inputSettings.sensitivityX * SettingsService.Instance.CurrentSettings.MouseSensitivity;
				// (the pointer first seen at the screen's centre is no move)
				float yaw = rig.eulerAngles.y;
				Input.mousePosition = new Vector3(Screen.width / 2, Screen.height / 2, 0);
				Input.HostPress(KeyCode.Mouse1);
				PlayerLoopHost.Run(2);
				// Pressing the button with the pointer unmoved must not turn the rig.
				Assert.Equal(yaw, rig.eulerAngles.y, 2);	// (the mouse's way to the next button left a turn of a thousandth of a degree)
				Input.mousePosition += new Vector3(20, 0, 0);
				// Sixty frames give the smoothed turn time to settle towards its target.
				PlayerLoopHost.Run(60);
				Input.HostRelease(KeyCode.Mouse1);
				PlayerLoopHost.Run(1);
				float turned = Mathf.DeltaAngle(yaw, rig.eulerAngles.y);
				// The turn may stop up to 5.2 degrees short of the target, where smoothing gives
				// way, but no more than 0.01 degree past it.
				Assert.True(turned > target - 5.2f && turned <= target + 0.01f, turned + " towards " + target);
			}
		}
	}
}
