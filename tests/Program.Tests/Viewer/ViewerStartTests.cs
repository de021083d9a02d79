/*
 * Boots the viewer inside a test player loop and checks which screen the start settles on. Start
 * copies viewer.config into a fresh temp data folder, then resets the loop host and the leftover
 * static state. It lets the test write PlayerPrefs, then creates the scene and runs 10 frames. The
 * tests find the boot objects by type name in the viewer's assembly and read their properties by
 * reflection. The stored-session test answers the cloud's HTTP calls from a local listener.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Program.Tests.Viewer
{
	// The viewer's start as example/Viewer runs it: the scene's boot objects, the player loop, Platform's step out
	// of INITIALIZATiON. The boot chain's types are reached by name, as the host reaches them.
	[Collection("PlayerLoop")]
	public class ViewerStartTests
	{
		/// <summary>
		/// This is the assembly declaring aux.Singleton&lt;&gt;, the same one FreshStart treats as
		/// the viewer's when pruning handlers.
		/// </summary>
		static readonly Assembly Viewer001 = typeof(aux.Singleton<>).Assembly;

		static object Instance(string typeName)
		{
			var type = Viewer001.GetType(typeName);
			// A type left out of the build fails the test with this message instead of a null
			// passed to FindObjectOfType.
			Assert.True(type != null, typeName + " is not in the build (left out of 001_Assets)");
			return UnityEngine.Object.FindObjectOfType(type);
		}

		static object Get(object target, string property)
		{
			// A missing property makes GetProperty return null, so the test fails here with a
			// NullReferenceException.
			return target.GetType().GetProperty(property).GetValue(target, null);
		}

		// Starts the viewer on a fresh data folder (its own PlayerPrefs) for some frames.
		static void Start(Action<string> prepare)
		{
			// The "N" format gives 32 hex digits without dashes, so every run gets its own folder
			// and its own PlayerPrefs.
			var data = Path.Combine(Path.GetTempPath(), "viewer-start-" + Guid.NewGuid().ToString("N"));
			var streamingAssets = Path.Combine(data, "Data", "StreamingAssets");
			Directory.CreateDirectory(streamingAssets);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "StreamingAssets", "viewer.config"),
				Path.Combine(streamingAssets, "viewer.config"));
			PlayerLoopHost.Reset();
			FreshStart.ClearStaticEvents();
			PlayerLoopHost.FixedDeltaTime = 0.05f;
			// The data folder is set before prepare runs, so the PlayerPrefs it writes land in the
			// new folder.
			PlayerLoopHost.SetDataFolder(data);
			prepare(data);
			// The platform is set before CreateScene, so the boot objects see it from their first
			// frame.
			Application.platform = RuntimePlatform.OSXPlayer;
			global::Viewer.Boot.CreateScene();
			PlayerLoopHost.Run(10);
		}

		[Fact]
		public void WithNoStoredSessionTheStartLeavesInitializationForTheLoginScreen()
		{
			Start(data => { });

			var features = Instance("application.logic.FeaturesController");
			var login = Instance("ui.screens.LoginScreen");
			// ToString gives the state's name, so the assertion compares names rather than values.
			Assert.Equal("MODAL_SCREEN", Get(features, "CurrentState").ToString());
			Assert.False((bool)Get(login, "Minimized"));
			Assert.True((bool)Get(Instance("ui.screens.gallery.mvc.ProjectsScreen"), "Minimized"));
		}
		// A stored session (the last ticket and its region) is restored at start: the cloud (here a local server that
		// answers every request with OK) takes it, and the start ends in the projects gallery, not the login.
		[Fact]
		public void WithAStoredSessionTheStartEndsInTheProjectsGallery()
		{
			int port;
			var listener = Program.Tests.Amazonlib.LocalServer.Start(out port);
			// The loop answers every request with the same body until the listener stops. Stopping
			// makes GetContext throw one of the two caught exceptions, which ends the task.
			var server = System.Threading.Tasks.Task.Run(() =>
			{
				try
				{
					while (true)
					{
						var ctx = listener.GetContext();
						var ok = System.Text.Encoding.UTF8.GetBytes("{\"result\":0}");
						ctx.Response.OutputStream.Write(ok, 0, ok.Length);
						ctx.Response.Close();
					}
				}
				catch (System.Net.HttpListenerException) { }
				catch (ObjectDisposedException) { }
			});
			try
			{
				Start(data =>
				{
					PlayerPrefs.SetString("cloud.last.login", "bo@example.org");
					PlayerPrefs.SetString("cloud.last.ticket.v.4.0", "Bo&token&&42");
					// The region's url points at the listener's port, so the restored session's
					// calls reach the local server.
					PlayerPrefs.SetString("cloud.last.region", "{\"id\":\"local\",\"url\":\"http://127.0.0.1:" + port + "\"}");
				});

				var features = Instance("application.logic.FeaturesController");
				Assert.Equal("PROJECTS_GALLERY_SCREEN", Get(features, "CurrentState").ToString());
				Assert.True((bool)Get(Instance("ui.screens.LoginScreen"), "Minimized"));
				Assert.False((bool)Get(Instance("ui.screens.gallery.mvc.ProjectsScreen"), "Minimized"));
			}
			finally
			{
				// Stopping the listener ends the server task. ServerUrl and CurrentUser are then
				// nulled so later tests in the collection do not inherit this session.
				listener.Stop();
				amazon.lib.Web.ServerUrl = null;
				vim.UserInfo.CurrentUser = null;
			}
		}
	}
}
