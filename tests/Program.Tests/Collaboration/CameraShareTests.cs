/*
 * Drives camera sharing between the running viewer and a second room member who exists only as a
 * raw WebSocket connection to the notifier. Each test opens the project through Share and adds the
 * party through Ann, which returns only once each side lists the other. It then sends events or
 * operations as the party, or clicks the viewer's UI, and pumps the player loop with RunUntil
 * until the viewer reacts. Outcomes are checked on both sides: on the viewer's NetworkClient,
 * screens and camera, and on the notifier's actors and their props. The nested using blocks
 * dispose in reverse order, so the party's socket closes before the viewer quits.
 */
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
		/// <summary>
		/// Plays the second viewer over the wire. The constructor connects, authenticates with a
		/// fresh session ticket, publishes the account's props and joins the room, sending in that
		/// order. Afterwards Op and Send post further operations and events, and Got collects
		/// everything the notifier sends back.
		/// </summary>
		internal sealed class Party : IDisposable
		{
			readonly WebSocket socket;
			/// <summary>
			/// Filled on the socket's receive thread and read on the test thread. Enumerating a
			/// ConcurrentQueue takes a snapshot, so Event and Any can scan it while messages keep
			/// arriving.
			/// </summary>
			public readonly ConcurrentQueue<Msg> Got = new ConcurrentQueue<Msg>();

			public Party(CloudStart start, string email, string room)
			{
				var account = start.Cloud.Store.AccountByEmail(email);
				// The session is opened directly in the cloud's store. Its ticket reaches the
				// notifier inside a getLimits URL, sent as the Authenticate op's Auth arg.
				var ticket = start.Cloud.Store.OpenSession(account);
				socket = new WebSocket("ws://127.0.0.1:" + start.Cloud.Settings.NotifierPort + "/");
				// Subscribed before Connect, so messages that arrive right after the connection
				// opens are already queued.
				socket.OnMessage += (s, e) => Got.Enqueue(Msg.Deserialize(e.RawData));
				socket.Connect();
				Op(OperationEnum.Authenticate, new Dictionary<int, Obj> { { (int)ArgId.Auth, new Obj(start.Cloud.Url + "/user/getLimits?ticket=" + ticket) } });
				// The props event's args are keyed 1 (account id as text), 12 and 13 (first and
				// last name) and 21 (email). This message sets eventCode and leaves operation
				// unset.
				Send(new Msg { eventCode = new ObjInt((int)EventEnum.Props), args = ObjItemList.SerializeToBytes(Items(new Dictionary<int, Obj> {
					{ 1, new Obj(account.Id.ToString()) }, { 12, new Obj(account.FirstName) }, { 13, new Obj(account.LastName) }, { 21, new Obj(account.Email) } })) });
				// The room's answer comes back as a Join event in Got, which Ann waits for.
				Op(OperationEnum.Join, new Dictionary<int, Obj> { { (int)ArgId.Room, new Obj(room) } });
			}

			/// <summary>
			/// Wraps each key and value as an ObjItem, in the dictionary's enumeration order.
			/// </summary>
			static ObjItemList Items(Dictionary<int, Obj> args)
			{
				var list = ObjItemList.New();
				foreach (var a in args)
					list.items.Add(new ObjItem(a.Key, a.Value));
				return list;
			}

			/// <summary>
			/// Operations set operation where events set eventCode; both carry their args as
			/// ObjItemList bytes.
			/// </summary>
			public void Op(OperationEnum op, Dictionary<int, Obj> args)
			{
				Send(new Msg { operation = new ObjInt((int)op), args = ObjItemList.SerializeToBytes(Items(args)) });
			}

			public void Send(Msg msg)
			{
				socket.Send(Msg.SerializeToBytes(msg));
			}

			/// <summary>
			/// Returns the earliest received message with that event code, or null if none has come
			/// yet. It does not dequeue, so later messages of the same code stay hidden behind the
			/// first. Example: after Join events for two actors, it always returns the first one's.
			/// </summary>
			public Msg Event(EventEnum code)
			{
				return Got.FirstOrDefault(m => m.eventCode != null && m.eventCode.val == (int)code);
			}

			public void Dispose()
			{
				// Closing the socket is the party's only way of leaving; no leave operation is
				// sent.
				socket.Close();
			}
		}

		/// <summary>
		/// Polls at most 300 times, each time sleeping 20 ms so socket threads can deliver, then
		/// running one player loop frame. The condition is checked before each round, so no frame
		/// runs if it already holds. On timeout it just returns after about 6 s of sleeping, which
		/// is why callers follow it with an assert on the same condition.
		/// </summary>
		static void RunUntil(Func<bool> done)
		{
			for (int i = 0; i < 300 && !done(); i++)
			{
				System.Threading.Thread.Sleep(20);
				PlayerLoopHost.Run(1);
			}
		}

		// ShareStart's viewer and stand-in; disposed, the viewer quits and the stand-in stops
		sealed class Share : IDisposable
		{
			/// <summary>
			/// Opened as a field initializer, so constructing a Share starts the viewer and Dispose
			/// quits it.
			/// </summary>
			public readonly CloudStart Start = ShareStart.Open();
			public global::Cloud.CloudServer Cloud { get { return Start.Cloud; } }
			public void Dispose() { ShareStart.Quit(Start); }
		}

		static NetworkClient Client
		{
			// Read through the NetworkControl singleton on every access, not cached.
			get { return aux.Singleton<NetworkControl>.Instance.Client; }
		}

		static int ActorId(Share start, string email)
		{
			// Single throws unless exactly one actor has that account's email, so a duplicate or
			// missing connection fails here.
			return start.Cloud.Notifier.Actors().Single(a => a.Account.Email == email).Id;
		}

		static Party Ann(Share start)
		{
			var ann = new Party(start.Start, "ann@example.org", ShareStart.Bucket);
			// Both conditions are needed before either side can address the other: the viewer's
			// room must list a user named Ann, and the party must have heard the room's Join
			// event.
			RunUntil(() => Client.CurrentEvvirelRoom.Users.Values.Any(u => u.FirstName == "Ann") && ann.Event(EventEnum.Join) != null);
			return ann;
		}

		// ann's viewer as the leader: its camera's position and rotation (event 4, as NetworkClient.OnPostCameraPosition sends it)
		static void PostCamera(Party leader, Vector3 position, Quaternion rotation)
		{
			// Seven floats: position x, y, z, then the rotation quaternion's x, y, z, w. The third
			// test reads the first three back from the viewer's own posts.
			var floats = new ObjFloats { val = new List<float> { position.x, position.y, position.z, rotation.x, rotation.y, rotation.z, rotation.w } };
			// Unlike Props, this event's args are raw ObjFloats bytes, not an ObjItemList.
			leader.Send(new Msg { eventCode = new ObjInt((int)EventEnum.CameraPosition), args = ObjFloats.SerializeToBytes(floats) });
		}

		static Vector3 CameraPosition
		{
			// The viewer's main camera, found as the Head/MainCamera child of the
			// CameraCursorController instance and read fresh at every use.
			get { return ((Component)CloudStart.Instance("CameraCursorController")).transform.Find("Head/MainCamera").position; }
		}

		[Fact]
		public void TwoAccountsInOneProjectRoomListEachOther()
		{
			using (var start = new Share())
			{
				// Before the party joins, the viewer's client already sits in the room named after
				// the project's bucket.
				Assert.Equal(ShareStart.Bucket, Client.RoomName);
				using (var ann = Ann(start))
				{
					Assert.Equal(ActorId(start, "bo@example.org"), ann.Event(EventEnum.Join).actorId.val);	// ann's viewer hears of bo

					// bo's main menu: its camera share button counts one user online and opens the users list, with ann's row
					var menu = CloudStart.Instance("ui.screens.MainMenu");
					// State 1 of the camera share button, with the party as the one other user in
					// the room.
					Assert.Equal(1, ((ui.common.ToggleButton)CloudStart.Get(menu, "cameraShare")).CurrentState);
					Program.Tests.Tools.LayersTests.Menu("cameraShare");
					var rows = (System.Collections.Generic.List<collaboration.CollaborationUserElement2>)CloudStart.Get(CloudStart.Instance("collaboration.CollaborationListOfUsers"), "userElements");
					// Assert.Single fails on zero or several rows, so the viewer's own account has
					// no row of its own.
					var row = Assert.Single(rows);
					Assert.Equal("Ann", row.textLabel.Value);
					Assert.Equal(collaboration.CollaborationUserElement2.StateEnum.Free, row.State);
				}
			}
		}

		[Fact]
		public void AcceptedJoinRequestMakesTheViewerFollowTheLeadersCameraUntilItEndsTheSession()
		{
			using (var start = new Share())
			using (var ann = Ann(start))
			{
				// Actor ids are the notifier's own, looked up by email, so the addressed messages
				// below match what the server assigned.
				int bo = ActorId(start, "bo@example.org"), annId = ActorId(start, "ann@example.org");
				// ann asks bo to join her camera (event 5 to bo, as OpCameraShare_Request_Join sends it): bo is asked to confirm
				ann.Send(new Msg { eventCode = new ObjInt((int)EventEnum.CameraRequest_Join), actorId = new ObjInt(bo) });
				// RunUntil gives up silently, so each wait is followed by an assert on the same
				// condition to turn a timeout into a failure.
				RunUntil(() => CloudStart.State == "MEASSAGE_BOX");
				Assert.Equal("MEASSAGE_BOX", CloudStart.State);
				// Clicking OK in the confirmation box accepts the request; the party sends nothing
				// for this step.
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
				// Only the position is checked; the assert's message prints where the camera ended
				// if it misses.
				Assert.True(Vector3.Distance(CameraPosition, new Vector3(4, 1.7f, 3)) < 0.01f, CameraPosition.ToString());
				PostCamera(ann, new Vector3(8, 1.7f, 3), Quaternion.Euler(0, 90, 0));
				RunUntil(() => Vector3.Distance(CameraPosition, new Vector3(8, 1.7f, 3)) < 0.05f);
				Assert.True(Vector3.Distance(CameraPosition, new Vector3(8, 1.7f, 3)) < 0.05f, CameraPosition.ToString());

				// a click on the view leaves the session on; bo ends it (the follower's panel's button): he is free again, ann no
				// longer leads
				Program.Tests.Tools.ObjectInfoTests.Click(new Vector3(Screen.width / 2, Screen.height / 2, 0), 1);
				Assert.Equal(amazon.lib.Notifier.NetworkUser.CameraShareState.Slave, Client.LocalUser.CameraShare_State);
				// The follower's end session button lives on the user panel window, not on the
				// admin panel the leader uses in the third test.
				Program.Tests.Tools.LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("collaboration.iGUICollaborationUserPanelWindow"), "endSessionButton"));
				RunUntil(() => Client.LocalUser.CameraShare_State == amazon.lib.Notifier.NetworkUser.CameraShareState.Free);
				Assert.Equal(amazon.lib.Notifier.NetworkUser.CameraShareState.Free, Client.LocalUser.CameraShare_State);
				Assert.Equal(0, start.Cloud.Notifier.Actors().Single(a => a.Id == annId).Props[2].asInt.val & 8);	// ann's Master flag
				// Posted after the session has ended. Twenty frames later the camera is still
				// within 0.05 of (8, 1.7, 3), so the viewer no longer applies the former leader's
				// positions.
				PostCamera(ann, new Vector3(20, 1.7f, 3), Quaternion.Euler(0, 90, 0));
				PlayerLoopHost.Run(20);
				Assert.True(Vector3.Distance(CameraPosition, new Vector3(8, 1.7f, 3)) < 0.05f, CameraPosition.ToString());
			}
		}

		/// <summary>
		/// Opens the camera share menu and returns the row labelled Ann, or null when there is
		/// none. SingleOrDefault throws if two rows carry that label.
		/// </summary>
		static collaboration.CollaborationUserElement2 AnnsRow()
		{
			Program.Tests.Tools.LayersTests.Menu("cameraShare");
			var rows = (List<collaboration.CollaborationUserElement2>)CloudStart.Get(CloudStart.Instance("collaboration.CollaborationListOfUsers"), "userElements");
			return rows.SingleOrDefault(r => r.textLabel.Value == "Ann");
		}


		[Fact]
		public void TheViewerLeadsThenHandsTheLeadOverOnASwapRequestAndTheLeaderEndsTheSession()
		{
			using (var start = new Share())
			using (var ann = Ann(start))
			{
				int bo = ActorId(start, "bo@example.org"), annId = ActorId(start, "ann@example.org");
				// bo asks the users online to join his camera (the users list's add-all): ann's viewer gets the request
				var row = AnnsRow();
				// AddAll sends the join request to every user online, which here is only the
				// party.
				Program.Tests.Tools.LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("collaboration.CollaborationListOfUsers"), "AddAll"));
				RunUntil(() => ann.Event(EventEnum.CameraRequest_Join) != null);
				// The request event carries the asking viewer's actor id.
				Assert.Equal(bo, ann.Event(EventEnum.CameraRequest_Join).actorId.val);
				Assert.Equal(collaboration.CollaborationUserElement2.StateEnum.IsRequestingToJoin, row.State);

				// ann accepts: her viewer joins bo (op 4 Join); bo leads, and his camera's position reaches her as he moves
				ann.Op(OperationEnum.CameraShare, new Dictionary<int, Obj> { { (int)ArgId.CameraShareCommand, new Obj((int)CameraShareCommandEnum.Join) },
					{ (int)ArgId.CameraShareMaster, new Obj(bo) }, { (int)ArgId.CameraShareSlave, new Obj(annId) } });
				RunUntil(() => Client.LocalUser.CameraShare_State == amazon.lib.Notifier.NetworkUser.CameraShareState.Master);
				// The leader's side counts one follower.
				Assert.Equal(1, Client.LocalUser.CameraShare_Slaves);
				Assert.Equal(collaboration.CollaborationUserElement2.StateEnum.TheSameSessionUser, row.State);
				// The predicate below compares against wherever the camera is when it runs, not
				// against these numbers.
				aux.UnityHelpers.SetCameraTransformation(new Vector3(2, 1.7f, 5), Vector3.forward, Vector3.up);
				// Matches a position event whose first three floats lie within 0.01 of the
				// viewer's camera at the moment the predicate runs. If the camera moved later,
				// older posts would stop matching.
				Func<Msg, bool> atBosPosition = m => m.eventCode != null && m.eventCode.val == (int)EventEnum.CameraPosition && m.args != null
					&& Vector3.Distance(new Vector3(ObjFloats.Deserialize(m.args).val[0], ObjFloats.Deserialize(m.args).val[1], ObjFloats.Deserialize(m.args).val[2]), CameraPosition) < 0.01f;
				RunUntil(() => ann.Got.Any(atBosPosition));
				Assert.Contains(ann.Got, m => atBosPosition(m));

				// ann asks for control (event 7): bo is told (her row, a notification); he hands it over from the notification
				ann.Send(new Msg { eventCode = new ObjInt((int)EventEnum.CameraRequest_Swap), actorId = new ObjInt(bo) });
				RunUntil(() => row.State == collaboration.CollaborationUserElement2.StateEnum.HaveSentRequestToSwap);
				var shown = (List<NotificationModel>)CloudStart.Get(CloudStart.Instance("notifications.NotificationViewer"), "notifications");
				// The notification is found by its source value: the party's name prefix followed
				// by the RequestingControl text. Single fails if there is none or more than one.
				var request = (CameraShareNotification)shown.Single(n => n.Source.Value == "Ann_Berg_" + aux.UserText.RequestingControl).Source;
				// Each state of the notification has its own action element; the one at
				// HaveSentRequestToSwap's index accepts the swap.
				Program.Tests.Tools.LayersTests.ClickAt((iGUI.iGUIElement)request.actionElements[(int)CameraShareNotification.StateEnum.HaveSentRequestToSwap]);
				RunUntil(() => Client.LocalUser.CameraShare_State == amazon.lib.Notifier.NetworkUser.CameraShareState.Slave);
				Assert.Equal("Ann", Client.LocalUser.CameraShare_Master.FirstName);
				Assert.Equal(annId, start.Cloud.Notifier.Actors().Single(a => a.Id == bo).Props[3].asInt.val);

				// ann, now the leader, ends the session (op 4 MasterBreak): bo is free, his panel's strip slides down
				bool minimized = false;
				((ui.screens.BottomPanel)CloudStart.Instance("ui.screens.BottomPanel")).AnimationFinished += m => minimized = m;
				ann.Op(OperationEnum.CameraShare, new Dictionary<int, Obj> { { (int)ArgId.CameraShareCommand, new Obj((int)CameraShareCommandEnum.MasterBreak) },
					{ (int)ArgId.CameraShareMaster, new Obj(annId) }, { (int)ArgId.CameraShareSlave, new Obj(annId) } });
				// Waits for both the state and the finished slide, since either may come first.
				RunUntil(() => Client.LocalUser.CameraShare_State == amazon.lib.Notifier.NetworkUser.CameraShareState.Free && minimized);
				Assert.Equal(amazon.lib.Notifier.NetworkUser.CameraShareState.Free, Client.LocalUser.CameraShare_State);

				// she joins bo again: he leads (his panel comes up in the strip above the tools' toolbar), and ends the session at
				// his panel's end session (op 4 MasterBreak): both are free, she follows no one
				ann.Op(OperationEnum.CameraShare, new Dictionary<int, Obj> { { (int)ArgId.CameraShareCommand, new Obj((int)CameraShareCommandEnum.Join) },
					{ (int)ArgId.CameraShareMaster, new Obj(bo) }, { (int)ArgId.CameraShareSlave, new Obj(annId) } });
				// This time minimized must turn back to false, because the strip has come up again
				// with the leader's panel.
				RunUntil(() => Client.LocalUser.CameraShare_State == amazon.lib.Notifier.NetworkUser.CameraShareState.Master && !minimized);
				Assert.Equal(bo, start.Cloud.Notifier.Actors().Single(a => a.Id == annId).Props[3].asInt.val);
				// The leader's end session button lives on the admin panel window.
				Program.Tests.Tools.LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("collaboration.iGUICollaborationAdminPanelWindow"), "endSessionButton"));
				RunUntil(() => Client.LocalUser.CameraShare_State == amazon.lib.Notifier.NetworkUser.CameraShareState.Free);
				Assert.Equal(amazon.lib.Notifier.NetworkUser.CameraShareState.Free, Client.LocalUser.CameraShare_State);
				Assert.Equal(0, start.Cloud.Notifier.Actors().Single(a => a.Id == annId).Props[3].asInt.val);	// ann's MasterCameraActorID
				Assert.Equal(0, start.Cloud.Notifier.Actors().Single(a => a.Id == bo).Props[2].asInt.val & 8);	// bo's Master flag
			}
		}

		[Fact]
		public void AUserWhoLeftDropsOutOfTheListAndARequestToHerIsCancelled()
		{
			using (var start = new Share())
			{
				// Declared outside the party's using block, so the viewer's user object is still
				// usable after the party has left.
				amazon.lib.Notifier.NetworkUser annUser;
				using (var ann = Ann(start))
				{
					// Single requires exactly one user named Ann in the viewer's room.
					annUser = Client.CurrentEvvirelRoom.Users.Values.Single(u => u.FirstName == "Ann");
					Assert.NotNull(AnnsRow());
				}
				// ann's viewer quits: bo's room, list and camera share button drop her
				RunUntil(() => !Client.CurrentEvvirelRoom.Users.Values.Any(u => u.FirstName == "Ann"));
				Assert.Null(AnnsRow());
				// With no other user online, the camera share button is back at state 0.
				Assert.Equal(0, ((ui.common.ToggleButton)CloudStart.Get(CloudStart.Instance("ui.screens.MainMenu"), "cameraShare")).CurrentState);

				// a request to her (as her notification's join action sends it): answered at once as cancelled, nothing sent
				amazon.lib.Notifier.NetworkUser cancelled = null;
				// Subscribed before the request; the handler records which user was cancelled.
				Client.CameraShare_AnswerJoin_Cancel += u => cancelled = u;
				Client.OpCameraShare_Request_Join(annUser);
				// Checked right after the call with no frame run, so the cancel answer is raised
				// during OpCameraShare_Request_Join itself.
				Assert.Same(annUser, cancelled);
				// No join request is counted against the departed user.
				Assert.Equal(0, annUser.CameraShare_JoinRequests);
			}
		}

		[Fact]
		public void ViewPointNotificationsReachTheOtherAndShowTheSavedOne()
		{
			using (var start = new Share())
			using (var ann = Ann(start))
			{
				// ann's viewer saved a view point: its operation (event 11, as MiscFilesAPI posts it) reaches bo's views
				using (var ms = new System.IO.MemoryStream())
				{
					// The operation is written length-delimited, with the ADD_VIEWPOINT code, the
					// VIEWPOINT file type and a marker carrying the id and title checked below.
					vim.SMiscFileOperation.SerializeLengthDelimited(ms, new vim.SMiscFileOperation { code = vim.SMiscFileOperation.Code.ADD_VIEWPOINT,
						fileType = vib.Project.FileType.VIEWPOINT, in_marker = new vim.SMiscFileItem { Id = "vp-ann-1", Title = "Ann's corner" } });
					// Its bytes go straight in as the event's args, not wrapped in an ObjItemList.
					ann.Send(new Msg { eventCode = new ObjInt((int)EventEnum.Viewpoint_Operation), args = ms.ToArray() });
				}
				// Waits until the viewer has loaded the view point under the marker's id.
				RunUntil(() => vim.MiscFilesAPI.Instance.GetLoaded("vp-ann-1") != null);
				Assert.Equal("Ann's corner", vim.MiscFilesAPI.Instance.GetLoaded("vp-ann-1").title);

				// bo saves a view point from the section cut screen: his notifications show it
				CloudStart.Click(CloudStart.Get(CloudStart.Instance("SectionCutScreen"), "newViewpoint"));
				var shown = (List<NotificationModel>)CloudStart.Get(CloudStart.Instance("notifications.NotificationViewer"), "notifications");
				// Checked straight after the click with no frame run, so the notification is added
				// during the click.
				Assert.Contains(shown, n => n.Source is NewViewPointNotification);
			}
		}
	}
}
