// Part of the cloud stand-in (see CloudServer.cs): the region's services (storage, notifier), the server list and
// the usage statistics (kept in stats.json).
using System;
using LitJson;

namespace Cloud
{
	/// <summary>
	/// Each handler builds a fresh JsonData answer from the settings and the server's URL. Stats
	/// appends one record to stats.json under the store's lock and answers null.
	/// </summary>
	static class RegionApi
	{
		static JsonData endpoint(string protocol, string host, int port)
		{
			var data = new JsonData();
			data["protocol"] = protocol;
			data["host"] = host;
			data["port"] = port;
			return data;
		}

		/// <summary>Where the user's region keeps its storage (npm s3rver) and its notifier (this stand-in's WebSocket server).</summary>
		[Api("region/services")]
		static JsonData Services(Call call)
		{
			var account = call.User;
			var settings = call.Server.Settings;
			var storage = endpoint("https", "https://127.0.0.1", settings.StoragePort);	// the host with its scheme, as ApplyEndpoint_v4 reads it; https: storage.js
			var buckets = new JsonData();
			buckets["projects"] = "projects";
			storage["buckets"] = buckets;
			var data = new JsonData();
			data["storage"] = storage;
			data["notification"] = endpoint("ws", "ws://127.0.0.1", settings.NotifierPort);
			data["issues"] = true;
			data["screen_sharing"] = true;
			return data;
		}

		[Api("server/nodes")]
		static JsonData Nodes(Call call)
		{
			var node = new JsonData();
			node["id"] = "local";
			node["url"] = call.Server.Url;
			var nodes = new JsonData();
			nodes.Add(node);
			var data = new JsonData();
			data["auto"] = node;
			data["nodes"] = nodes;
			return data;
		}

		/// <summary>Keeps the statistics posted (the fields as sent, with the time).</summary>
		[Api("stats")]
		static JsonData Stats(Call call)
		{
			call.Store.UpdateRecords("stats", records =>
			{
				var entry = new JsonData();
				foreach (var field in call.Fields)
					if (field.Key != "ticket")
						entry[field.Key] = field.Value;
				entry["time"] = DateTime.UtcNow.ToString("s");
				return records.Add(entry);
			});
			return null;
		}
	}
}
