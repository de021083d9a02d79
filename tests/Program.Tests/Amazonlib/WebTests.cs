using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using amazon.lib;
using Xunit;

namespace Program.Tests.Amazonlib
{
	// The web API client posts a method to the server the settings name and reads its answer's result code.
	[Collection("Web server address")] // Web.ServerUrl is one for the process: these tests take turns
	public class WebTests
	{
		[Fact]
		public void RequestPostsFieldsAndReadsResultAndData()
		{
			int port;
			// its own address under the port: a request meant for another server that had this port is not its own
			string root = "/" + Guid.NewGuid().ToString("N");
			var listener = LocalServer.Start(out port, root);
			string path = null, body = null;
			var server = Task.Run(() =>
			{
				for (int i = 0; i < 2; i++)
				{
					var ctx = listener.GetContext();
					path = ctx.Request.Url.AbsolutePath.Substring(root.Length);
					using (var r = new StreamReader(ctx.Request.InputStream)) body = r.ReadToEnd();
					string answer = path == "/project/getList"
						? "{\"result\":0,\"data\":[{\"id\":\"b1\"}]}"
						: "{\"result\":" + (int)Result.Server_InvalidTicket + ",\"message\":\"expired\"}";
					var bytes = Encoding.UTF8.GetBytes(answer);
					ctx.Response.ContentType = "application/json";
					ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
					ctx.Response.Close();
				}
			});
			try
			{
				Web.ServerUrl = "http://127.0.0.1:" + port + root + "/";
				bool invalidTicket = false;
				Action onInvalid = () => invalidTicket = true;
				Web.OnInvalidTicket += onInvalid;

				ResultInfo res;
				var data = Web.Request(Web.Methods.projectGetList, out res, Web.PROJECT_ID_TAG, "a b");
				Assert.True(res.IsOk);
				Assert.Equal("/project/getList", path);
				Assert.Contains("project_id=a%20b", body);
				Assert.Equal("b1", (string)data["data"][0]["id"]);
				Assert.True(Web.LastConnected);

				Web.Request(Web.Methods.userGet, out res);
				Assert.Equal(Result.Server_InvalidTicket, res.res);
				Assert.Equal("expired", res.info);
				Assert.True(invalidTicket);
				Web.OnInvalidTicket -= onInvalid;
				Assert.True(server.Wait(5000));
			}
			finally
			{
				listener.Stop();
				Web.ServerUrl = null;
			}
		}
	}
}
