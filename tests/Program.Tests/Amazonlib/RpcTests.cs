/*
 * The first test replaces AppCommon.Send with a delegate that hands each message straight to the
 * other side's OnInputMsg after stamping its source peer. A request and its answer therefore
 * complete inside the request call, so the assertions can follow it directly. The second test
 * drives a LockHost alone, collecting through ProgressAsync callbacks the text messages each app
 * is sent. Send and the service's master app are put back in finally.
 */
using System;
using System.Collections.Generic;
using DorviLin;
using Xunit;

namespace Program.Tests.Amazonlib
{
	// The RPC link between the apps of the local service: requests framed as MsgRPC in Router messages,
	// answered by the receiving app's rpc* method; and the lock hosts that give a project to one app at a time.
	// (With the viewer tests: the service client is one a process, which the first test sets its master of.)
	[Collection("PlayerLoop")]
	public class RpcTests
	{
		class EchoApp : AppMasterClient
		{
			public EchoApp() : base(new AppConfig { type = AppType.Share }) { }

			/// <summary>
			/// Found by name from the request "rpcRequestEcho". It reverses a copy, so {1,2,3}
			/// answers {3,2,1} and the request's own bytes stay untouched.
			/// </summary>
			public void rpcRequestEcho(AppCommon from, byte[] data, Action<byte[]> answer)
			{
				var back = (byte[])data.Clone();
				Array.Reverse(back);
				answer(back);
			}
		}

		[Fact]
		public void RequestIsAnsweredByTheOtherAppsMethod()
		{
			// The master is peer 1 and the remote is peer 2; share is the master's view of peer 2,
			// and masterSeenByRemote is the remote's view of peer 1.
			var master = new EchoApp { peer_id = 1, isConnected = true };
			var share = new AppShareMirrorClient(2, new AppConfig { type = AppType.Share });
			var remote = new EchoApp { peer_id = 2, isConnected = true };
			var masterSeenByRemote = new AppMirrorClient(1, new AppConfig { type = AppType.Viewer });
			var savedMaster = ServiceClient.Singleton.appMaster;
			ServiceClient.Singleton.appMaster = master;
			var sent = new List<Router.Msg>();
			var saved = AppCommon.Send;
			AppCommon.Send = msg =>
			{
				sent.Add(msg);
				// Messages addressed to peer 2 reach the remote as coming from peer 1; every other
				// message goes back to the master as coming from peer 2.
				if (msg.dest_peer_id == 2) { msg.src_peer_id = 1; remote.OnInputMsg(masterSeenByRemote, msg); }
				else { msg.src_peer_id = 2; master.OnInputMsg(share, msg); }
				return true;
			};
			try
			{
				RPC.Result result = RPC.Result.Exception;
				byte[] answer = null;
				master.rpc.request(share, "rpcRequestEcho", new byte[] { 1, 2, 3 }, (res, data) => { result = res; answer = data; });
				Assert.Equal(RPC.Result.Ok, result);
				Assert.Equal(new byte[] { 3, 2, 1 }, answer);
				// Two messages in all: the request and its answer.
				Assert.Equal(2, sent.Count);
				Assert.Equal(MsgRPC.Code.request, MsgRPC.Deserialize(sent[0].buf).code);

				master.rpc.request(share, "rpcRequestMissing", null, (res, data) => result = res);
				// A name with no matching method is answered with NotFound.
				Assert.Equal(RPC.Result.NotFound, result);
			}
			finally
			{
				AppCommon.Send = saved;
				ServiceClient.Singleton.appMaster = savedMaster;
			}
		}

		[Fact]
		public void LockIsRefusedToASecondHolderUntilTheFirstLeaves()
		{
			var viewer = new AppShareMirrorClient(2, new AppConfig { type = AppType.Viewer });
			var editor = new AppShareMirrorClient(3, new AppConfig { type = AppType.Editor });
			var host = new RPC.LockHost();
			var toViewer = new List<string>();
			var toEditor = new List<string>();
			var viewerProgress = new RPC.ProgressAsync(p => { string m; p.Get(out m); toViewer.Add(m); }, false);
			var editorProgress = new RPC.ProgressAsync(p => { string m; p.Get(out m); toEditor.Add(m); }, false);
			bool viewerEnded = false;

			host.requestLock(viewer, () => viewerEnded = true, viewerProgress);
			host.requestLock(editor, () => { }, editorProgress);

			// The holder is told that the lock is its own and that peer 3 asks for it to be freed;
			// the editor is told that peer 2 holds the lock.
			Assert.Equal(new[] { "lock", "request_free 3" }, toViewer);
			Assert.Equal(new[] { "busy 2" }, toEditor);

			// Cancelling the holder's progress runs its end callback and hands the lock to the
			// waiting editor, so the host stays locked.
			viewerProgress.CancelRequest();

			Assert.True(viewerEnded);
			Assert.Equal(new[] { "busy 2", "lock" }, toEditor);
			Assert.True(host.IsLocked);
		}
	}
}
