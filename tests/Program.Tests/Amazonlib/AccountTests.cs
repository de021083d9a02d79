/*
 * Each test swaps MainThreadActions.cur for its own queue, which it drains by hand, and restores
 * the old queue in finally; the first test also points Web.ServerUrl at a one-request local server
 * and clears the address afterwards. The xUnit collection attribute makes tests sharing that
 * server address run one after another rather than in parallel. The user-info test checks both the
 * refusal of an empty id and the parsed answer for a real one, and the second test checks how the
 * main-thread queue behaves after an answer throws.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using amazon.lib;
using Xunit;

namespace Program.Tests.Amazonlib
{
	// The account manager asks the web API for a user by id; the answer (a UserInfo) comes on the main thread.
	[Collection("Web server address")]
	public class AccountTests
	{
		[Fact]
		public void UserInfoIsReadFromTheServerAndAnEmptyIdIsRefused()
		{
			int port;
			var listener = LocalServer.Start(out port);
			string body = null;
			// Serves exactly one request. If the empty-id call reached the server, body would hold
			// that call's form instead of id=42.
			var server = Task.Run(() =>
			{
				var ctx = listener.GetContext();
				using (var r = new StreamReader(ctx.Request.InputStream)) body = r.ReadToEnd();
				var bytes = Encoding.UTF8.GetBytes("{\"result\":0,\"id\":\"42\",\"email\":\"bo@example.org\",\"firstname\":\"Bo\",\"lastname\":\"Lind\",\"pending\":true}");
				ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
				ctx.Response.Close();
			});
			var queue = new vim.MainThreadActions.Queue();
			var savedQueue = vim.MainThreadActions.cur;
			vim.MainThreadActions.cur = queue;
			try
			{
				Web.ServerUrl = "http://127.0.0.1:" + port;
				ResultInfo refused = null;
				AccountManager.RequestGetUserInfo("", (res, user, sync) => refused = res);
				// This is read straight after the call, with no drain, so the refusal must come
				// back synchronously; a null here would throw.
				Assert.Equal(Result.KeyFieldIsNotExist, refused.res);

				ResultInfo got = null;
				vim.UserInfo info = null;
				AccountManager.RequestGetUserInfo("42", (res, user, sync) => { got = res; info = user; });
				var sw = Stopwatch.StartNew();
				// Drains the private queue for up to ten seconds, because the answer is posted to
				// it rather than run on the request's thread.
				while (got == null && sw.ElapsedMilliseconds < 10000)
				{
					queue.Drain();
					System.Threading.Thread.Sleep(10);
				}

				Assert.True(got.IsOk);
				Assert.Equal("id=42", body);
				Assert.Equal("bo@example.org", info.EMail);
				// FullName joins firstname and lastname with a space: "Bo" and "Lind" give "Bo
				// Lind".
				Assert.Equal("Bo Lind", info.FullName);
				Assert.True(info.pending);
				Assert.True(server.Wait(5000));
			}
			finally
			{
				vim.MainThreadActions.cur = savedQueue;
				listener.Stop();
				Web.ServerUrl = null;
			}
		}
		// An answer that throws on the main thread (no exception listener: the drain throws) does not take the answers
		// queued behind it: the next drain runs them.
		[Fact]
		public void AnswersQueuedBehindOneThatThrowsRunAtTheNextDrain()
		{
			var queue = new vim.MainThreadActions.Queue();
			var savedQueue = vim.MainThreadActions.cur;
			vim.MainThreadActions.cur = queue;
			try
			{
				bool answered = false;
				vim.MainThreadActions.Add(() => { throw new System.InvalidOperationException("bad answer"); });
				vim.MainThreadActions.Add(() => answered = true);

				// The first Drain lets the throwing action's exception out; the second Drain runs
				// the action queued behind it.
				Assert.Throws<System.InvalidOperationException>(() => queue.Drain());
				queue.Drain();

				Assert.True(answered);
			}
			finally
			{
				vim.MainThreadActions.cur = savedQueue;
			}
		}
	}
}
