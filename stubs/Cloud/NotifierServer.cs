// Part of the cloud stand-in (see CloudServer.cs): the notifier's WebSocket server (WebSocketSharp's server side) on
// 127.0.0.1, at the port region/services names, speaking Notifier.protocol as amazon.lib.Notifier.NetworkBaseClient
// does: binary Msg frames. An empty Msg is the keep-alive (answered with one); Authenticate (the secret is the address
// of user/getLimits with the client's ticket: the ticket must be an open session) gives the connection its actor id;
// Unique names the client (an older connection of the same client is closed); Props keeps the actor's properties;
// Join/Leave put it in a room (a project) and tell the room; every other event goes to the room's others (or, with an
// actor id, to that actor), with the sender's actor id. Further operations: a static method marked
// [NotifierOperation(code)] taking (NotifierServer, NotifierServer.Actor, Msg), in its own file.
using System;
using System.Collections.Generic;
using System.Linq;
using Notifier.protocol;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Cloud
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class NotifierOperationAttribute : Attribute
	{
		public readonly OperationEnum Code;

		public NotifierOperationAttribute(OperationEnum code)
		{
			Code = code;
		}
	}

	public sealed class NotifierServer
	{
		/// <summary>A connection: after Authenticate an actor with its account, properties and room.</summary>
		public sealed class Actor : WebSocketBehavior
		{
			readonly NotifierServer notifier;
			public int Id;
			public Account Account;
			public string Unique;
			public string Room;
			public readonly Dictionary<int, Obj> Props = new Dictionary<int, Obj>();

			public Actor(NotifierServer notifier)
			{
				this.notifier = notifier;
			}

			public void SendMsg(Msg msg)
			{
				if (State == WebSocketState.Open)
					Send(Msg.SerializeToBytes(msg));
			}

			public void Drop()
			{
				Sessions.CloseSession(ID);
			}

			protected override void OnMessage(MessageEventArgs e)
			{
				if (!e.IsBinary)
					return;
				try
				{
					notifier.handle(this, Msg.Deserialize(e.RawData));
				}
				catch (Exception ex)
				{
					CloudServer.Log("notifier: " + ex);
				}
			}

			protected override void OnClose(CloseEventArgs e)
			{
				notifier.closed(this);
			}
		}

		readonly CloudServer cloud;
		readonly object sync = new object();
		readonly List<Actor> actors = new List<Actor>();
		readonly Dictionary<OperationEnum, Action<NotifierServer, Actor, Msg>> operations = new Dictionary<OperationEnum, Action<NotifierServer, Actor, Msg>>();
		int lastActorId;
		WebSocketServer server;

		public NotifierServer(CloudServer cloud)
		{
			this.cloud = cloud;
			foreach (var type in typeof(NotifierServer).Assembly.GetTypes())
				foreach (var method in type.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
					foreach (NotifierOperationAttribute op in method.GetCustomAttributes(typeof(NotifierOperationAttribute), false))
					{
						var m = method;
						operations[op.Code] = (n, a, msg) => m.Invoke(null, new object[] { n, a, msg });
					}
		}

		public void Start()
		{
			server = new WebSocketServer(System.Net.IPAddress.Loopback, cloud.Settings.NotifierPort, false);
			server.Log.Level = LogLevel.Fatal;
			server.AddWebSocketService<Actor>("/", () => new Actor(this));
			server.Start();
		}

		public void Stop()
		{
			if (server != null) server.Stop();
		}

		/// <summary>The authenticated actors (what the stand-in shows): id, e-mail, room.</summary>
		public List<Actor> Actors()
		{
			lock (sync)
				return actors.Where(a => a.Account != null).ToList();
		}

		/// <summary>The room's actors but one.</summary>
		public List<Actor> Others(Actor actor)
		{
			lock (sync)
				return actors.Where(a => a != actor && a.Room != null && a.Room == actor.Room).ToList();
		}

		static ObjItemList items(Dictionary<int, Obj> props)
		{
			var list = ObjItemList.New();
			foreach (var p in props)
				list.items.Add(new ObjItem(p.Key, p.Value));
			return list;
		}

		static Msg answer(OperationEnum op)
		{
			return new Msg { operation = new ObjInt((int)op) };
		}

		static Msg refusal(OperationEnum op, ReturnEnum code)
		{
			return new Msg { operation = new ObjInt((int)op), returnCode = new ObjInt((int)code) };
		}

		void handle(Actor actor, Msg msg)
		{
			if (msg.operation == null && msg.eventCode == null)
			{
				actor.SendMsg(new Msg());
				return;
			}
			lock (sync)
			{
				if (msg.operation != null)
					operation(actor, (OperationEnum)msg.operation.val, msg);
				else if (actor.Account != null)
					relay(actor, (EventEnum)msg.eventCode.val, msg);
			}
		}

		void operation(Actor actor, OperationEnum op, Msg msg)
		{
			var args = msg.args != null ? ObjItemList.Deserialize(msg.args).toDictionary() : new Dictionary<int, Obj>();
			if (op == OperationEnum.Authenticate)
			{
				authenticate(actor, args);
				return;
			}
			if (actor.Account == null)
			{
				actor.SendMsg(refusal(op, ReturnEnum.OperationNotAllowedInCurrentState));
				return;
			}
			Action<NotifierServer, Actor, Msg> more;
			switch (op)
			{
				case OperationEnum.Unique:
					actor.Unique = args.ContainsKey((int)ArgId.Guid) ? args[(int)ArgId.Guid].asString : null;
					foreach (var older in actors.Where(a => a != actor && a.Unique != null && a.Unique == actor.Unique).ToList())
						older.Drop();
					actor.SendMsg(answer(op));
					break;
				case OperationEnum.Join:
					if (!args.ContainsKey((int)ArgId.Room) || string.IsNullOrEmpty(args[(int)ArgId.Room].asString))
					{
						actor.SendMsg(refusal(op, ReturnEnum.OperationNotAllowedInCurrentState));
						break;
					}
					leave(actor);
					actor.Room = args[(int)ArgId.Room].asString;
					var joined = answer(op);
					joined.args = ObjItemList.SerializeToBytes(items(new Dictionary<int, Obj> { { (int)ArgId.Room, new Obj(actor.Room) } }));
					actor.SendMsg(joined);
					foreach (var other in Others(actor))
					{
						actor.SendMsg(new Msg { eventCode = new ObjInt((int)EventEnum.Join), actorId = new ObjInt(other.Id), args = ObjItemList.SerializeToBytes(items(other.Props)) });
						other.SendMsg(new Msg { eventCode = new ObjInt((int)EventEnum.Join), actorId = new ObjInt(actor.Id), args = ObjItemList.SerializeToBytes(items(actor.Props)) });
					}
					CloudServer.Log("notifier: actor " + actor.Id + " (" + actor.Account.Email + ") joined room " + actor.Room);
					break;
				case OperationEnum.Leave:
					leave(actor);
					actor.SendMsg(answer(op));
					break;
				default:
					if (operations.TryGetValue(op, out more))
						more(this, actor, msg);
					else
						actor.SendMsg(refusal(op, ReturnEnum.OperationNotAllowedInCurrentState));
					break;
			}
		}

		// The secret is {ServerUrl}/user/getLimits?ticket=...: the ticket must be an open session of the cloud.
		void authenticate(Actor actor, Dictionary<int, Obj> args)
		{
			Account account = null;
			Obj secret;
			if (args.TryGetValue((int)ArgId.Auth, out secret) && secret.asString != null)
			{
				Uri uri;
				if (Uri.TryCreate(secret.asString, UriKind.Absolute, out uri) && uri.AbsolutePath.TrimEnd('/').EndsWith("/user/getLimits"))
					foreach (var pair in uri.Query.TrimStart('?').Split('&'))
						if (pair.StartsWith("ticket="))
							account = cloud.Store.AccountOfTicket(Uri.UnescapeDataString(pair.Substring(7)));
			}
			if (account == null)
			{
				actor.SendMsg(refusal(OperationEnum.Authenticate, ReturnEnum.AuthenticationFailed));
				CloudServer.Log("notifier: authentication refused");
				return;
			}
			actor.Account = account;
			actor.Id = ++lastActorId;
			if (!actors.Contains(actor))
				actors.Add(actor);
			var ok = answer(OperationEnum.Authenticate);
			ok.actorId = new ObjInt(actor.Id);
			actor.SendMsg(ok);
			CloudServer.Log("notifier: " + account.Email + " connected as actor " + actor.Id);
		}

		void leave(Actor actor)
		{
			if (actor.Room == null)
				return;
			foreach (var other in Others(actor))
				other.SendMsg(new Msg { eventCode = new ObjInt((int)EventEnum.Leave), actorId = new ObjInt(actor.Id) });
			actor.Room = null;
		}

		// Props are kept; an event with an actor id goes to that actor of the room, any other to the room's others.
		void relay(Actor actor, EventEnum code, Msg msg)
		{
			if (code == EventEnum.Props && msg.args != null)
				foreach (var p in ObjItemList.Deserialize(msg.args).toDictionary())
					actor.Props[p.Key] = p.Value;
			var sent = new Msg { eventCode = msg.eventCode, actorId = new ObjInt(actor.Id), args = msg.args };
			foreach (var other in Others(actor))
				if (msg.actorId == null || msg.actorId.val == other.Id)
					other.SendMsg(sent);
		}

		void closed(Actor actor)
		{
			lock (sync)
			{
				leave(actor);
				actors.Remove(actor);
			}
			if (actor.Account != null)
				CloudServer.Log("notifier: actor " + actor.Id + " (" + actor.Account.Email + ") left");
		}
	}
}
