// Part of the cloud stand-in (see CloudServer.cs): a project's screenshots (screenShot/*: the picture kept under
// files/screenshots/) and video tracks (track/*: their name, duration and first frame), kept in screenshots.json and
// tracks.json in the data folder.
using System;
using System.Linq;
using LitJson;

namespace Cloud
{
	static class GalleriesApi
	{
		static JsonData array()
		{
			var data = new JsonData();
			data.SetJsonType(JsonType.Array);
			return data;
		}

		/// <summary>Keeps the picture sent as "pic" with its title; answers its id.</summary>
		[Api("screenShot/create")]
		static JsonData ScreenShotCreate(Call call)
		{
			var account = call.User;
			string project = call.Require(amazon.lib.Web.PROJECT_ID_TAG);
			var pic = call.Files.FirstOrDefault(f => f.Name == "pic");
			if (pic == null || pic.Content == null || pic.Content.Length == 0)
				throw new ApiException(amazon.lib.Result.InvalidParameters, "no picture");
			int id = call.Store.UpdateRecords("screenshots", records =>
			{
				int next = 1;
				foreach (JsonData r in records)
					next = Math.Max(next, (int)r["id"] + 1);
				var record = new JsonData();
				record["id"] = next;
				record["project_id"] = project;
				record["title"] = call["title"] ?? string.Empty;
				record["file"] = call.Store.SaveFile("screenshots/" + next + ".jpg", pic.Content);
				record["created"] = DateTime.UtcNow.ToString("s") + "Z";
				record["author"] = account.Email;
				records.Add(record);
				return next;
			});
			CloudServer.Log("screenshot " + id + " kept for " + project);
			var data = new JsonData();
			data["id"] = id;
			return data;
		}

		/// <summary>The project's screenshots: id, title, created and the picture's addresses (small and original).</summary>
		[Api("screenShot/list")]
		static JsonData ScreenShotList(Call call)
		{
			return ofProject(call, "screenshots", r =>
			{
				var item = new JsonData();
				item["id"] = (int)r["id"];
				item["title"] = (string)r["title"];
				item["created"] = (string)r["created"];
				var url = new JsonData();
				url["small"] = call.Server.Url + "/" + (string)r["file"];
				url["original"] = call.Server.Url + "/" + (string)r["file"];
				item["url"] = url;
				return item;
			});
		}

		[Api("screenShot/delete")]
		static JsonData ScreenShotDelete(Call call)
		{
			var account = call.User;
			int id;
			if (!int.TryParse(call.Require(amazon.lib.Web.SCREENSHOT_ID_TAG), out id))
				throw new ApiException(amazon.lib.Result.InvalidParameters, "no such screenshot");
			if (!call.Store.UpdateRecords("screenshots", records => remove(records, r => (int)r["id"] == id)))
				throw new ApiException(amazon.lib.Result.NoSuchRemoteFile, "no such screenshot: " + id);
			CloudServer.Log("screenshot " + id + " deleted");
			return null;
		}

		/// <summary>Keeps a track's name, duration (seconds) and first frame; a track of that name is replaced.</summary>
		[Api("track/add")]
		static JsonData TrackAdd(Call call)
		{
			var account = call.User;
			string project = call.Require(amazon.lib.Web.PROJECT_ID_TAG), name = call.Require("name");
			int duration;
			int.TryParse(call["duration"], out duration);
			call.Store.UpdateRecords("tracks", records =>
			{
				remove(records, r => (string)r["project_id"] == project && (string)r["name"] == name);
				var record = new JsonData();
				record["project_id"] = project;
				record["name"] = name;
				record["duration"] = duration;
				record["preview"] = call["preview"] ?? string.Empty;
				records.Add(record);
				return true;
			});
			CloudServer.Log("track " + name + " kept for " + project);
			return null;
		}

		/// <summary>The project's tracks as "entities": name, duration, preview.</summary>
		[Api("track/list")]
		static JsonData TrackList(Call call)
		{
			var data = new JsonData();
			data["entities"] = ofProject(call, "tracks", r =>
			{
				var item = new JsonData();
				item["name"] = (string)r["name"];
				item["duration"] = (int)r["duration"];
				item["preview"] = (string)r["preview"];
				return item;
			});
			return data;
		}

		[Api("track/removeByName")]
		static JsonData TrackRemoveByName(Call call)
		{
			var account = call.User;
			string project = call.Require(amazon.lib.Web.PROJECT_ID_TAG), name = call.Require("name");
			if (!call.Store.UpdateRecords("tracks", records => remove(records, r => (string)r["project_id"] == project && (string)r["name"] == name)))
				throw new ApiException(amazon.lib.Result.NoSuchRemoteFile, "no such track: " + name);
			CloudServer.Log("track " + name + " removed from " + project);
			return null;
		}

		/// <summary>The records of area.json of the project the signed-in caller names, each as item makes it.</summary>
		static JsonData ofProject(Call call, string area, Func<JsonData, JsonData> item)
		{
			var account = call.User;
			string project = call.Require(amazon.lib.Web.PROJECT_ID_TAG);
			var list = array();
			foreach (JsonData r in call.Store.ReadRecords(area))
				if ((string)r["project_id"] == project)
					list.Add(item(r));
			return list;
		}

		static bool remove(JsonData records, Func<JsonData, bool> which)
		{
			var keep = array();
			bool removed = false;
			foreach (JsonData r in records)
			{
				if (which(r))
					removed = true;
				else
					keep.Add(r);
			}
			records.Clear();
			foreach (JsonData r in keep)
				records.Add(r);
			return removed;
		}
	}
}
