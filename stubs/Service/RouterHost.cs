// Stand-in for the DorviLin service (see README): the router. An app opens the pipe PIPE_NAME, writes a byte and is
// told its peer id; it then writes to PIPE_NAME + "in" + id and reads from PIPE_NAME + "out" + id (002 RouterClient).
// Message 63 (MsgConnect) joins or leaves: the app is told its own id (master) and the apps already there, and
// those are told of it. Other messages go to dest_peer_id (TYPE_ROUTE_BIT) or to every other app, stamped with the
// receiver (peer_id) and the sender (src_peer_id).
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace DorviLin.Service
{
	public class RouterHost
	{
		class Peer
		{
			public byte id;
			public IntPtr pin = IntPtr.Zero;
			public IntPtr pout = IntPtr.Zero;
			public MsgConnect connect;
		}

		readonly string name;
		readonly Dictionary<byte, Peer> peers = new Dictionary<byte, Peer>();
		readonly object joining = new object();
		byte lastId;

		public RouterHost(string name)
		{
			this.name = name;
		}

		public string PipeName
		{
			get { return name; }
		}

		/// <summary>The connected apps: peer id and config.</summary>
		public List<KeyValuePair<int, AppConfig>> Apps
		{
			get
			{
				var list = new List<KeyValuePair<int, AppConfig>>();
				lock (peers)
					foreach (var p in peers.Values)
						if (p.connect != null)
							list.Add(new KeyValuePair<int, AppConfig>(p.id, p.connect.config));
				return list;
			}
		}

		/// <summary>Opens the pipe and answers the apps that open it, on a thread of its own.</summary>
		public bool Start()
		{
			IntPtr first = Pipes.Create(name);
			if (first == Pipes.Invalid)
				return false;
			new Thread(() => acceptLoop(first)) { IsBackground = true, Name = "router" }.Start();
			return true;
		}

		void acceptLoop(IntPtr h)
		{
			while (true)
			{
				if (h == Pipes.Invalid)
				{
					Thread.Sleep(100);
					h = Pipes.Create(name);
					continue;
				}
				if (Pipes.Accept(h))
					welcome(h);
				Pipes.Close(h);
				h = Pipes.Create(name);
			}
		}

		void welcome(IntPtr h)
		{
			var hello = new byte[1];
			if (!Pipes.ReadAll(h, hello))
				return;
			Peer p = newPeer();
			if (p == null)
			{
				SLog.Error("Service: no free peer id");
				return;
			}
			p.pin = Pipes.Create(name + "in" + p.id);
			p.pout = Pipes.Create(name + "out" + p.id);
			if (p.pin == Pipes.Invalid || p.pout == Pipes.Invalid
				|| !Pipes.Write(h, new Router.Msg { buf = Encoding.ASCII.GetBytes(p.id.ToString()) }))
			{
				drop(p);
				return;
			}
			new Thread(() => serve(p)) { IsBackground = true, Name = "peer " + p.id }.Start();
		}

		Peer newPeer()
		{
			lock (peers)
			{
				for (int i = 0; i < 254; i++)
				{
					lastId = (byte)(lastId % 254 + 1);
					if (!peers.ContainsKey(lastId))
					{
						var p = new Peer { id = lastId };
						peers.Add(p.id, p);
						return p;
					}
				}
			}
			return null;
		}

		void serve(Peer p)
		{
			try
			{
				if (!Pipes.Accept(p.pin) || !Pipes.Accept(p.pout))
					return;
				Router.Msg msg;
				while (Pipes.Read(p.pin, out msg))
				{
					if (msg.type == Router.Msg.TYPE_CONNECT)
					{
						var mc = MsgConnect.Deserialize(msg.buf);
						if (!mc.connect)
							break;
						join(p, mc);
					}
					else
						route(p, msg);
				}
			}
			catch (Exception ex)
			{
				SLog.Error("{0}", ex.ToString());
			}
			finally
			{
				drop(p);
			}
		}

		// One join at a time: an app is told its own id before it hears of an app that joins after it (002
		// ServiceClient drops those before its own), as the viewer that started the service joins beside its share app.
		void join(Peer p, MsgConnect mc)
		{
			lock (joining)
			{
				List<Peer> others;
				lock (peers)
				{
					if (p.connect != null)
						return;
					p.connect = mc;
					others = new List<Peer>();
					foreach (var q in peers.Values)
						if (q != p && q.connect != null)
							others.Add(q);
				}
				SLog.Write("Service: app {0} ({1} {2}) connected", p.id, mc.config != null ? mc.config.type.ToString() : "?",
					mc.config != null ? mc.config.custom_id : "");
				send(p, connectMsg(p, p, true, true));
				foreach (var q in others)
				{
					send(p, connectMsg(q, p, false, true));
					send(q, connectMsg(p, q, false, true));
				}
			}
		}

		static Router.Msg connectMsg(Peer about, Peer to, bool master, bool connect)
		{
			var mc = new MsgConnect
			{
				config = about.connect != null ? about.connect.config : null,
				router_id = about.id,
				connect = connect,
				master = master,
				environment = about.connect != null ? about.connect.environment : null
			};
			return new Router.Msg { type = Router.Msg.TYPE_CONNECT, peer_id = to.id, buf = MsgConnect.SerializeToBytes(mc) };
		}

		void route(Peer from, Router.Msg msg)
		{
			List<Peer> to = new List<Peer>();
			lock (peers)
			{
				if (from.connect == null)
					return;
				Peer q;
				if ((msg.type & Router.Msg.TYPE_ROUTE_BIT) != 0)
				{
					if (peers.TryGetValue(msg.dest_peer_id, out q) && q.connect != null)
						to.Add(q);
				}
				else
				{
					foreach (var p in peers.Values)
						if (p != from && p.connect != null)
							to.Add(p);
				}
			}
			foreach (var q in to)
			{
				var m = msg;
				m.peer_id = q.id;
				m.src_peer_id = from.id;
				send(q, m);
			}
		}

		static void send(Peer p, Router.Msg msg)
		{
			lock (p)
			{
				if (p.pout != IntPtr.Zero)
					Pipes.Write(p.pout, msg);
			}
		}

		void drop(Peer p)
		{
			List<Peer> others = new List<Peer>();
			bool wasConnected;
			lock (peers)
			{
				if (!peers.Remove(p.id))
					return;
				wasConnected = p.connect != null;
				foreach (var q in peers.Values)
					if (q.connect != null)
						others.Add(q);
			}
			lock (p)
			{
				Pipes.Close(p.pin);
				Pipes.Close(p.pout);
				p.pin = p.pout = IntPtr.Zero;
			}
			if (!wasConnected)
				return;
			SLog.Write("Service: app {0} disconnected", p.id);
			foreach (var q in others)
				send(q, connectMsg(p, q, false, false));
		}
	}
}
