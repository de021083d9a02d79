using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Program.Tests.Cloud
{
	// An HTTP proxy for the tests on a free port of 127.0.0.1: each request it is sent ("GET http://host:port/path")
	// goes on to the server at that port of 127.0.0.1 (the proxy knows the host by a name only it resolves), one
	// request a connection (no server there: 502 Bad Gateway), and its address is kept in Requests.
	sealed class LocalProxy : IDisposable
	{
		readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		public readonly List<string> Requests = new List<string>();

		public LocalProxy()
		{
			listener.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						var client = listener.AcceptTcpClient();
						ThreadPool.QueueUserWorkItem(_ => relay(client));
					}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		void relay(TcpClient client)
		{
			using (client)
			{
				var stream = client.GetStream();
				var head = new StringBuilder();
				while (!head.ToString().EndsWith("\r\n\r\n"))
				{
					int b = stream.ReadByte();
					if (b < 0) return;
					head.Append((char)b);
				}
				var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
				var first = lines[0].Split(' ');
				var url = new Uri(first[1]);
				lock (Requests) Requests.Add(url.ToString());
				var request = new StringBuilder(first[0] + " " + url.PathAndQuery + " HTTP/1.0\r\n");
				int length = 0;
				for (int i = 1; i < lines.Length; i++)
				{
					if (lines[i].StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase) || lines[i].StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)
						|| lines[i].StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
						continue;
					if (lines[i].StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
						length = int.Parse(lines[i].Substring(15).Trim());
					request.Append(lines[i]).Append("\r\n");
				}
				request.Append("Host: 127.0.0.1:" + url.Port + "\r\n");	// the name it resolves (the stand-in answers its own address)
				request.Append("Connection: close\r\n\r\n");
				TcpClient server;
				try
				{
					server = new TcpClient("127.0.0.1", url.Port);
				}
				catch (SocketException)
				{
					var bad = Encoding.ASCII.GetBytes("HTTP/1.0 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n");	// as a proxy answers
					stream.Write(bad, 0, bad.Length);
					return;
				}
				using (server)
				{
					var upstream = server.GetStream();
					var bytes = Encoding.ASCII.GetBytes(request.ToString());
					upstream.Write(bytes, 0, bytes.Length);
					var body = new byte[length];
					for (int read = 0; read < length; )
						read += stream.Read(body, read, length - read);
					upstream.Write(body, 0, length);
					upstream.CopyTo(stream);
				}
			}
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
