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
	// Camera share: the viewer, logged in as bo with cloud project "bucket-share" open in 3D (ShareStart), and a second
	// party, ann (a notifier client sending what ann's viewer sends: a whole second viewer does not fit in one process,
	// its singletons being the process's), are in the project's room.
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

		static NetworkClient Client
		{
			get { return aux.Singleton<NetworkControl>.Instance.Client; }
		}

		static int ActorId(CloudStart start, string email)
		{
			return start.Cloud.Notifier.Actors().Single(a => a.Account.Email == email).Id;
		}

		static Party Ann(CloudStart start)
		{
			var ann = new Party(start, "ann@example.org", ShareStart.Bucket);
			RunUntil(() => Client.CurrentEvvirelRoom.Users.Values.Any(u => u.FirstName == "Ann") && ann.Event(EventEnum.Join) != null);
			return ann;
		}

		// ann's viewer as the leader: its camera's position and rotation (event 4, as NetworkClient.OnPostCameraPosition sends it)
		static void PostCamera(Party leader, Vector3 position, Quaternion rotation)
		{
			var floats = new ObjFloats { val = new List<float> { position.x, position.y, position.z, rotation.x, rotation.y, rotation.z, rotation.w } };
			leader.Send(new Msg { eventCode = new ObjInt((int)EventEnum.CameraPosition), args = ObjFloats.SerializeToBytes(floats) });
		}

		static Vector3 CameraPosition
		{
			get { return ((Component)CloudStart.Instance("CameraCursorController")).transform.Find("Head/MainCamera").position; }
		}

		[Fact]
		public void TwoAccountsInOneProjectRoomListEachOther()
		{
			using (var start = ShareStart.Open())
			{
				Assert.Equal(ShareStart.Bucket, Client.RoomName);
				using (var ann = Ann(start))
				{
					Assert.Equal(ActorId(start, "bo@example.org"), ann.Event(EventEnum.Join).actorId.val);	// ann's viewer hears of bo

					// bo's main menu: its camera share button counts one user online and opens the users list, with ann's row
					var menu = CloudStart.Instance("ui.screens.MainMenu");
					Assert.Equal(1, ((ui.common.ToggleButton)CloudStart.Get(menu, "cameraShare")).CurrentState);
					CloudStart.Click(CloudStart.Get(menu, "cameraShare"));
					var rows = (System.Collections.Generic.List<collaboration.CollaborationUserElement2>)CloudStart.Get(CloudStart.Instance("collaboration.CollaborationListOfUsers"), "userElements");
					var row = Assert.Single(rows);
					Assert.Equal("Ann", row.textLabel.Value);
					Assert.Equal(collaboration.CollaborationUserElement2.StateEnum.Free, row.State);
				}
			}
		}

		[Fact]
		public void AcceptedJoinRequestMakesTheViewerFollowTheLeadersCameraUntilItEndsTheSession()
		{
			using (var start = ShareStart.Open())
			using (var ann = Ann(start))
			{
				int bo = ActorId(start, "bo@example.org"), annId = ActorId(start, "ann@example.org");
				// ann asks bo to join her camera (event 5 to bo, as OpCameraShare_Request_Join sends it): bo is asked to confirm
				ann.Send(new Msg { eventCode = new ObjInt((int)EventEnum.CameraRequest_Join), actorId = new ObjInt(bo) });
				RunUntil(() => CloudStart.State == "MEASSAGE_BOX");
				Assert.Equal("MEASSAGE_BOX", CloudStart.State);
				CloudStart.Click(CloudStart.Get(CloudStart.Instance("MessageBoxWindow"), "okButton"));

				// bo's op 4 Join made ann the leader: bo follows her (the observer screen, the follower's panel)
				RunUntil(() => Client.LocalUser.CameraShare_State == amazon.lib.Notifier.NetworkUser.CameraShareState.Slave);
				Assert.Equal("Ann", Client.LocalUser.CameraShare_Master.FirstName);
				Assert.Equal(annId, start.Cloud.Notifier.Actors().Single(a => a.Id == bo).Props[3].asInt.val);	// MasterCameraActorID
				RunUntil(() => CloudStart.State == "OBSERVER_SCREEN");
				Assert.Equal("OBSERVER_SCREEN", CloudStart.State);

				// ann's camera: bo's camera takes its position, and follows it as it moves
				PostCamera(ann, new Vector3(4, 1.7f, 3), Quaternion.Euler(0, 90, 0));
				RunUntil(() => Vector3.Distance(CameraPosition, new Vector3(4, 1.7f, 3)) < 0.01f);
				Assert.True(Vector3.Distance(CameraPosition, new Vector3(4, 1.7f, 3)) < 0.01f, CameraPosition.ToString());
				PostCamera(ann, new Vector3(8, 1.7f, 3), Quaternion.Euler(0, 90, 0));
				RunUntil(() => Vector3.Distance(CameraPosition, new Vector3(8, 1.7f, 3)) < 0.05f);
				Assert.True(Vector3.Distance(CameraPosition, new Vector3(8, 1.7f, 3)) < 0.05f, CameraPosition.ToString());

				// bo ends the session (the follower's panel): he is free again, ann no longer leads
				CloudStart.Click(CloudStart.Get(CloudStart.Instance("collaboration.iGUICollaborationUserPanelWindow"), "endSessionButton"));
				RunUntil(() => Client.LocalUser.CameraShare_State == amazon.lib.Notifier.NetworkUser.CameraShareState.Free);
				Assert.Equal(amazon.lib.Notifier.NetworkUser.CameraShareState.Free, Client.LocalUser.CameraShare_State);
				Assert.Equal(0, start.Cloud.Notifier.Actors().Single(a => a.Id == annId).Props[2].asInt.val & 8);	// ann's Master flag
				PostCamera(ann, new Vector3(20, 1.7f, 3), Quaternion.Euler(0, 90, 0));
				PlayerLoopHost.Run(20);
				Assert.True(Vector3.Distance(CameraPosition, new Vector3(8, 1.7f, 3)) < 0.05f, CameraPosition.ToString());
			}
		}
	}
}
