// Part of the cloud stand-in (see CloudServer.cs): the notifier's WebSocket server (WebSocketSharp's server side) on
// 127.0.0.1, at the port region/services names.
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Cloud
{
	public sealed class NotifierServer
	{
		readonly CloudServer cloud;
		WebSocketServer server;

		public NotifierServer(CloudServer cloud)
		{
			this.cloud = cloud;
		}

		public void Start()
		{
			server = new WebSocketServer(System.Net.IPAddress.Loopback, cloud.Settings.NotifierPort, false);
			server.AddWebSocketService<Session>("/", () => new Session(this));
			server.Start();
		}

		public void Stop()
		{
			if (server != null) server.Stop();
		}

		sealed class Session : WebSocketBehavior
		{
			readonly NotifierServer notifier;

			public Session(NotifierServer notifier)
			{
				this.notifier = notifier;
			}
		}
	}
}
