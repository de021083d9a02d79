// Part of the cloud stand-in (see CloudServer.cs): where it listens and keeps its data. From the command line
// (--port N --notifier-port N --storage-port N --data DIR) or a settings file (--settings FILE: key=value lines
// with the same names); the command line wins.
using System;
using System.IO;

namespace Cloud
{
	/// <summary>
	/// Parse applies every --settings file first and then the other pairs over them. Arguments are
	/// read in pairs, so a trailing odd one is ignored. An unknown key or a non-numeric port
	/// throws.
	/// </summary>
	public sealed class Settings
	{
		/// <summary>The web API's port (the viewer's server setting names it).</summary>
		public int Port = 8600;
		/// <summary>The notifier's WebSocket port (region/services names it).</summary>
		public int NotifierPort = 8601;
		/// <summary>The storage's (storage.js: npm s3rver over https) port (region/services names it).</summary>
		public int StoragePort = 8602;
		public string DataFolder = "cloud-data";

		public string StorageUrl
		{
			get { return "https://127.0.0.1:" + StoragePort; }
		}

		public static Settings Parse(string[] args)
		{
			var s = new Settings();
			for (int i = 0; i + 1 < args.Length; i += 2)
				if (args[i] == "--settings")
					foreach (var line in File.ReadAllLines(args[i + 1]))
					{
						int eq = line.IndexOf('=');
						if (eq > 0 && !line.StartsWith("#"))
							s.set(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
					}
			for (int i = 0; i + 1 < args.Length; i += 2)
				if (args[i].StartsWith("--") && args[i] != "--settings")
					s.set(args[i].Substring(2), args[i + 1]);
			return s;
		}

		void set(string key, string value)
		{
			switch (key)
			{
				case "port": Port = int.Parse(value); break;
				case "notifier-port": NotifierPort = int.Parse(value); break;
				case "storage-port": StoragePort = int.Parse(value); break;
				case "data": DataFolder = value; break;
				default: throw new ArgumentException("unknown setting: " + key);
			}
		}
	}
}
