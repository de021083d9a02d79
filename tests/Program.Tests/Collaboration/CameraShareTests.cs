using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Notifier.protocol;
using Program.Tests.Cloud;
using UnityEngine;
using WebSocketSharp;
using Xunit;

namespace Program.Tests.Collaboration
{
	// Camera share: the viewer, logged in as bo, and a second party, ann (a plain notifier client speaking
	// Notifier.protocol: a whole second viewer does not fit in one process, its singletons being the process's), are in
	// one cloud project's room; each sees the other, and a join request reaches the other.
	[Collection("PlayerLoop")]
	public class CameraShareTests
	{
		internal sealed class Party : IDisposable
		{
			readonly WebSocket socket;
			public readonly ConcurrentQueue<Msg> Got = new ConcurrentQueue<Msg>();

			public Party(CloudStart start, string email, string room)
			{
				var account = start.Cloud.Store.AccountByEmail(email);
				var ticket = start.Cloud.Store.OpenSession(account);
				socket = new WebSocket("ws://127.0.0.1:" + start.Cloud.Settings.NotifierPort + "/");
				socket.OnMessage += (s, e) => Got.Enqueue(Msg.Deserialize(e.RawData));
				socket.Connect();
				Op(OperationEnum.Authenticate, new Dictionary<int, Obj> { { (int)ArgId.Auth, new Obj(start.Cloud.Url + "/user/getLimits?ticket=" + ticket) } });
				Send(new Msg { eventCode = new ObjInt((int)EventEnum.Props), args = ObjItemList.SerializeToBytes(Items(new Dictionary<int, Obj> {
					{ 1, new Obj(account.Id.ToString()) }, { 12, new Obj(account.FirstName) }, { 13, new Obj(account.LastName) }, { 21, new Obj(account.Email) } })) });
				Op(OperationEnum.Join, new Dictionary<int, Obj> { { (int)ArgId.Room, new Obj(room) } });
			}

			static ObjItemList Items(Dictionary<int, Obj> args)
			{
				var list = ObjItemList.New();
				foreach (var a in args)
					list.items.Add(new ObjItem(a.Key, a.Value));
				return list;
			}

			public void Op(OperationEnum op, Dictionary<int, Obj> args)
			{
				Send(new Msg { operation = new ObjInt((int)op), args = ObjItemList.SerializeToBytes(Items(args)) });
			}

			public void Send(Msg msg)
			{
				socket.Send(Msg.SerializeToBytes(msg));
			}

			public Msg Event(EventEnum code)
			{
				return Got.FirstOrDefault(m => m.eventCode != null && m.eventCode.val == (int)code);
			}

			public void Dispose()
			{
				socket.Close();
			}
		}

		static void RunUntil(Func<bool> done)
		{
			for (int i = 0; i < 300 && !done(); i++)
			{
				System.Threading.Thread.Sleep(20);
				PlayerLoopHost.Run(1);
			}
		}

		[Fact]
		public void TwoAccountsInOneRoomSeeEachOtherAndAJoinRequestReachesTheOther()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				var client = aux.Singleton<NetworkControl>.Instance.Client;
				RunUntil(() => client.IsReady);
				// what the program does when a cloud project opens (MarkerAPI): the notifier client joins its room
				vim.UserInfo.ProjectRefOpen(new vib.ProjectReference("bucket-share", null));
				RunUntil(() => start.Cloud.Notifier.Actors().Any(a => a.Room == "bucket-share"));

				using (var ann = new Party(start, "ann@example.org", "bucket-share"))
				{
					RunUntil(() => client.CurrentEvvirelRoom != null && client.CurrentEvvirelRoom.Users.Values.Any(u => u.FirstName == "Ann") && ann.Event(EventEnum.Join) != null);
					var annUser = client.CurrentEvvirelRoom.Users.Values.Single(u => u.FirstName == "Ann");
					var bo = start.Cloud.Notifier.Actors().Single(a => a.Account.Email == "bo@example.org");
					Assert.Equal(bo.Id, ann.Event(EventEnum.Join).actorId.val);	// ann sees bo in the room

					// bo asks ann to join his camera: ann gets the request from bo
					client.OpCameraShare_Request_Join(annUser);
					RunUntil(() => ann.Event(EventEnum.CameraRequest_Join) != null);
					Assert.Equal(bo.Id, ann.Event(EventEnum.CameraRequest_Join).actorId.val);

					// ann asks bo: the viewer asks its user to confirm (CollaborationManager → the message box)
					ann.Send(new Msg { eventCode = new ObjInt((int)EventEnum.CameraRequest_Join), actorId = new ObjInt(bo.Id) });
					RunUntil(() => CloudStart.State == "MEASSAGE_BOX");
					Assert.Equal("MEASSAGE_BOX", CloudStart.State);

					// ann takes bo's camera (op 4, Join): the notifier makes bo the leader, the viewer counts ann as its follower
					ann.Op(OperationEnum.CameraShare, new Dictionary<int, Obj> { { (int)ArgId.CameraShareCommand, new Obj((int)CameraShareCommandEnum.Join) },
						{ (int)ArgId.CameraShareMaster, new Obj(bo.Id) }, { (int)ArgId.CameraShareSlave, new Obj(start.Cloud.Notifier.Actors().Single(a => a.Account.Email == "ann@example.org").Id) } });
					RunUntil(() => client.LocalUser.CameraShare_State == amazon.lib.Notifier.NetworkUser.CameraShareState.Master);
					Assert.Equal(amazon.lib.Notifier.NetworkUser.CameraShareState.Master, client.LocalUser.CameraShare_State);
					Assert.Equal(1, client.LocalUser.CameraShare_Slaves);
				}
			}
		}
	}
}
