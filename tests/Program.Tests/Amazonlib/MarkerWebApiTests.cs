/*
 * The local server answers exactly two requests, and the final Wait needs both of them to arrive.
 * Any path other than /project/team gets a bare {"result":0}. The team request has its body
 * captured and gets two entities back, and only the one with an email and a name is expected in
 * the team. The private main-thread queue and the server address are restored in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using amazon.lib;
using Xunit;

namespace Program.Tests.Amazonlib
{
	// The issue tracker's web API (MarkerWebAPI) asks the server for a project's team; the answer comes on the main thread.
	[Collection("Web server address")]
	public class MarkerWebApiTests
	{
		[Fact]
		public void ProjectTeamIsReadFromTheServerOnceConnected()
		{
			int port;
			var listener = LocalServer.Start(out port);
			string teamBody = null;
			var server = Task.Run(() =>
			{
				for (int i = 0; i < 2; i++)
				{
					var ctx = listener.GetContext();
					string answer = "{\"result\":0}";
					if (ctx.Request.Url.AbsolutePath == "/project/team")
					{
						using (var r = new StreamReader(ctx.Request.InputStream)) teamBody = r.ReadToEnd();
						answer = "{\"result\":0,\"entities\":[{\"id\":5,\"email\":\"ann@example.org\",\"fullname\":\"Ann\",\"access\":3},{\"id\":6}]}";
					}
					var bytes = Encoding.UTF8.GetBytes(answer);
					ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
					ctx.Response.Close();
				}
			});
			var queue = new vim.MainThreadActions.Queue();
			var savedQueue = vim.MainThreadActions.cur;
			vim.MainThreadActions.cur = queue;
			var api = new MarkerWebAPI();
			var reference = new vib.ProjectReference("p1", "/tmp/p1.vimproj", null);
			try
			{
				Web.ServerUrl = "http://127.0.0.1:" + port;
				vim.MarkerAPI.Result result = amazon.lib.Result.Unknown;
				List<vib.Project.TeamUser> team = null;

				// Only when no connection has been seen yet: the request then fails at once with
				// Failed and an empty team list, not a null one.
				if (!Web.LastConnected)
				{
					api.Request_ProjectTeam(reference, (res, r, t) => { result = res; team = t; });
					Assert.Equal(vim.MarkerAPI.Result.Failed, result);
					Assert.Empty(team);
				}

				Assert.True(Web.IsConnected());
				// Reset to null because the failed attempt left an empty list, and the poll below
				// waits for team to become non-null.
				team = null;
				api.Request_ProjectTeam(reference, (res, r, t) => { result = res; team = t; });
				var sw = Stopwatch.StartNew();
				while (team == null && sw.ElapsedMilliseconds < 10000)
				{
					queue.Drain();
					System.Threading.Thread.Sleep(10);
				}

				Assert.Equal(vim.MarkerAPI.Result.Ok, result);
				Assert.Contains("project_id=p1", teamBody);
				// Entity 6 carries only an id, so it is expected to be left out and just Ann to
				// remain.
				var member = Assert.Single(team);
				Assert.Equal("ann@example.org", member.EMail);
				Assert.True(server.Wait(5000));
			}
			finally
			{
				vim.MainThreadActions.cur = savedQueue;
				listener.Stop();
				Web.ServerUrl = null;
			}
		}
	}
}
