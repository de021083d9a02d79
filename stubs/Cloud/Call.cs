// Part of the cloud stand-in (see CloudServer.cs): one web API call as amazon.lib.Web posts it: the query's and the
// form's fields (urlencoded or multipart), the files of a multipart form, and the account its ticket belongs to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Cloud
{
	public sealed class Call
	{
		public sealed class File
		{
			public string Name;
			public string FileName;
			public string ContentType;
			public byte[] Content;
		}

		public readonly CloudServer Server;
		public readonly Dictionary<string, string> Fields = new Dictionary<string, string>();
		public readonly List<File> Files = new List<File>();

		public Call(CloudServer server, HttpListenerRequest request)
		{
			Server = server;
			parseQuery(request.Url.Query.TrimStart('?'));
			if (!request.HasEntityBody)
				return;
			byte[] body;
			using (var ms = new MemoryStream())
			{
				request.InputStream.CopyTo(ms);
				body = ms.ToArray();
			}
			string type = request.ContentType ?? string.Empty;
			int b = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
			if (type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) && b >= 0)
				parseMultipart(body, type.Substring(b + 9).Trim('"'));
			else
				parseQuery(Encoding.UTF8.GetString(body));
		}

		public Store Store
		{
			get { return Server.Store; }
		}

		/// <summary>A field's value, or null.</summary>
		public string this[string name]
		{
			get
			{
				string v;
				return Fields.TryGetValue(name, out v) ? v : null;
			}
		}

		/// <summary>The ticket's account; a call without a valid ticket is refused (Server_InvalidTicket).</summary>
		public Account User
		{
			get
			{
				var account = Store.AccountOfTicket(this["ticket"]);
				if (account == null)
					throw new ApiException(amazon.lib.Result.Server_InvalidTicket, "the ticket is not valid");
				return account;
			}
		}

		/// <summary>A field that must be there (else the call is refused: InvalidParameters).</summary>
		public string Require(string name)
		{
			var v = this[name];
			if (string.IsNullOrEmpty(v))
				throw new ApiException(amazon.lib.Result.InvalidParameters, "missing field: " + name);
			return v;
		}

		void parseQuery(string query)
		{
			foreach (var pair in query.Split('&'))
			{
				if (pair.Length == 0)
					continue;
				int eq = pair.IndexOf('=');
				string name = Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
				string value = eq < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
				Fields[name] = value;
			}
		}

		void parseMultipart(byte[] body, string boundary)
		{
			var latin = Encoding.GetEncoding("ISO-8859-1"); // one char a byte: offsets in the text are offsets in the body
			string text = latin.GetString(body);
			string delimiter = "--" + boundary;
			int pos = text.IndexOf(delimiter, StringComparison.Ordinal);
			while (pos >= 0)
			{
				int start = pos + delimiter.Length;
				if (text.Length >= start + 2 && text.Substring(start, 2) == "--")
					break;
				int headersEnd = text.IndexOf("\r\n\r\n", start, StringComparison.Ordinal);
				if (headersEnd < 0)
					break;
				int next = text.IndexOf("\r\n" + delimiter, headersEnd + 4, StringComparison.Ordinal);
				if (next < 0)
					break;
				string headers = Encoding.UTF8.GetString(latin.GetBytes(text.Substring(start, headersEnd - start)));
				string name = headerParam(headers, "name");
				string fileName = headerParam(headers, "filename");
				var content = new byte[next - headersEnd - 4];
				Array.Copy(body, headersEnd + 4, content, 0, content.Length);
				if (fileName != null)
				{
					string contentType = null;
					foreach (var line in headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
						if (line.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
							contentType = line.Substring(13).Trim();
					Files.Add(new File { Name = name, FileName = fileName, ContentType = contentType, Content = content });
				}
				else if (name != null)
					Fields[name] = Encoding.UTF8.GetString(content);
				pos = next + 2;
			}
		}

		static string headerParam(string headers, string param)
		{
			string key = " " + param + "=\"";
			int i = headers.IndexOf(key, StringComparison.OrdinalIgnoreCase);
			if (i < 0)
				key = ";" + param + "=\"";
			i = headers.IndexOf(key, StringComparison.OrdinalIgnoreCase);
			if (i < 0)
				return null;
			int end = headers.IndexOf('"', i + key.Length);
			return end < 0 ? null : headers.Substring(i + key.Length, end - i - key.Length);
		}
	}
}
