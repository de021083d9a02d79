using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using UnityEngine;
using Xunit;

namespace Program.Tests.Sheets
{
	// The sheets gallery's import from the viewer's start: the gallery's import button, the open file dialog (its
	// stand-in answers with the file queued here), the PDF described in the progress screen, the import screen.
	[Collection("PlayerLoop")]
	public class SheetsImportTests
	{
		static readonly Assembly Viewer001 = typeof(aux.Singleton<>).Assembly;

		static object Instance(string typeName)
		{
			return UnityEngine.Object.FindObjectOfType(Viewer001.GetType(typeName));
		}

		static object Member(object target, string name)
		{
			var type = target.GetType();
			var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (property != null)
				return property.GetValue(target, null);
			for (; type != null; type = type.BaseType)
			{
				var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (field != null)
					return field.GetValue(target);
			}
			throw new MissingMemberException(target.GetType().Name, name);
		}

		// A PDF of two sheets, each titled in large letters over smaller notes and a frame.
		static string MakePdf(string folder)
		{
			var builder = new PdfDocumentBuilder();
			var font = builder.AddStandard14Font(Standard14Font.Helvetica);
			foreach (var number in new[] { "A-101", "A-102" })
			{
				var page = builder.AddPage(PageSize.A4, false);
				page.DrawRectangle(new PdfPoint(20, 20), 800, 550, 4);
				page.AddText("Sheet " + number, 28, new PdfPoint(60, 500), font);
				page.AddText("notes", 10, new PdfPoint(60, 60), font);
			}
			var path = Path.Combine(folder, "plans.pdf");
			File.WriteAllBytes(path, builder.Build());
			return path;
		}

		// Starts the viewer signed in (a stored session that a local server takes), answers the next file dialog with
		// the file, presses the gallery's import button and runs the frames the import takes.
		static void ImportFromTheStart(Func<string, string> makeFile, Action<string> check)
		{
			int port;
			var listener = Program.Tests.Amazonlib.LocalServer.Start(out port);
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
			var data = Path.Combine(Path.GetTempPath(), "viewer-sheets-" + Guid.NewGuid().ToString("N"));
			try
			{
				var streamingAssets = Path.Combine(data, "Data", "StreamingAssets");
				Directory.CreateDirectory(streamingAssets);
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "StreamingAssets", "viewer.config"),
					Path.Combine(streamingAssets, "viewer.config"));
				PlayerLoopHost.Reset();
				PlayerLoopHost.FixedDeltaTime = 0.05f;
				PlayerLoopHost.SetDataFolder(data);
				PlayerPrefs.SetString("cloud.last.login", "bo@example.org");
				PlayerPrefs.SetString("cloud.last.ticket.v.4.0", "Bo&token&&42");
				PlayerPrefs.SetString("cloud.last.region", "{\"id\":\"local\",\"url\":\"http://127.0.0.1:" + port + "\"}");
				Application.platform = RuntimePlatform.OSXPlayer;
				global::Viewer.Boot.CreateScene();
				PlayerLoopHost.Run(10);

				var answers = Path.Combine(data, "dialog-answers.txt");
				File.WriteAllText(answers, makeFile(data) + "\n");
				Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", answers);
				var gallery = Instance("DocumentsGallery");
				((UnityEngine.UI.Button)Member(gallery, "importSheets")).onClick.Invoke();
				// the frames until the progress screen leaves (no project is open yet: the toolbar then goes back to
				// the projects gallery a frame later)
				var features = Instance("application.logic.FeaturesController");
				PlayerLoopHost.Step();
				for (int frame = 0; frame < 30 && Member(features, "CurrentState").ToString() == "PROGRESS_SCREEN"; frame++)
					PlayerLoopHost.Step();
				check(data);
			}
			finally
			{
				Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", null);
				listener.Stop();
				amazon.lib.Web.ServerUrl = null;
				vim.UserInfo.CurrentUser = null;
			}
		}

		[Fact]
		public void APdfOfTwoPagesGivesTwoSheetsToImportWithPreviewsRenderedFromIt()
		{
			ImportFromTheStart(MakePdf, data =>
			{
				Assert.Equal("SHEETS_IMPORT_SCREEN", Member(Instance("application.logic.FeaturesController"), "CurrentState").ToString());
				var items = ((IEnumerable)Member(Instance("SheetsImport"), "items")).Cast<object>().ToList();
				Assert.Equal(2, items.Count);
				Assert.Equal(new[] { "Sheet A-101", "Sheet A-102" }, items.Select(i => (string)Member(i, "sheetName")).ToArray());
				foreach (var item in items)
				{
					// the preview: the landscape page drawn (its frame and title dark on white)
					var preview = new Texture2D(2, 2);
					Assert.True(preview.LoadImage(File.ReadAllBytes((string)Member(item, "thumbPath"))));
					Assert.True(preview.width > preview.height);
					var pixels = preview.GetPixels32();
					Assert.Contains(pixels, p => p.r < 100 && p.g < 100 && p.b < 100);
					Assert.Contains(pixels, p => p.r == 255 && p.g == 255 && p.b == 255);
				}
			});
		}

		[Fact]
		public void AFileThatIsNoPdfIsToldAndLeavesTheImportInTheGallery()
		{
			string error = null;
			Application.LogCallback onLog = (message, stack, type) => { if (type == LogType.Error && message.Contains("notes.pdf")) error = message; };
			Application.logMessageReceived += onLog;
			try
			{
				ImportFromTheStart(data =>
				{
					var path = Path.Combine(data, "notes.pdf");
					File.WriteAllText(path, "not a PDF");
					return path;
				}, data =>
				{
					Assert.Equal("SHEETS_GALLERY_SCREEN", Member(Instance("application.logic.FeaturesController"), "CurrentState").ToString());
					Assert.Empty((IEnumerable)Member(Instance("SheetsImport"), "items"));
					Assert.Contains("not in PDF format", error);
				});
			}
			finally
			{
				Application.logMessageReceived -= onLog;
			}
		}
	}
}
