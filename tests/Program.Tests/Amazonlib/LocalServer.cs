/*
 * Finds a free loopback port by binding a TcpListener to port 0, reading the port it was given and
 * releasing it, then starts an HttpListener on that port under the optional root path.
 */
using System.Net;

namespace Program.Tests.Amazonlib
{
	// A web server for the tests on a free port of 127.0.0.1: the web API's stand-in that each test answers itself.
	static class LocalServer
	{
		public static HttpListener Start(out int port, string root = "")
		{
			var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			l.Start();
			port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + root + "/");
			listener.Start();
			return listener;
		}
	}
}
