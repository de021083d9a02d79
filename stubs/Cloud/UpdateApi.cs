// Part of the cloud stand-in (see CloudServer.cs): the update server the viewer's Updater asks (its UpdateServerUrl
// setting names {cloud}/update/v4). The releases are the records of releases.json in the data folder:
// {"product": "viewer" or "editor", "versionId": build number, "version": name, "published": date, "content": notes}.
using System.Linq;
using System.Xml.Linq;
using LitJson;

namespace Cloud
{
	/// <summary>
	/// Each call rereads releases.json and keeps one product's releases, newest build first. The
	/// latest call answers only the top build number as XML. The changelog call lists every release
	/// above the caller's build (its item parameter), which must parse as a number.
	/// </summary>
	static class UpdateApi
	{
		static JsonData[] releases(Call call, string product)
		{
			var records = call.Store.ReadRecords("releases");
			return Enumerable.Range(0, records.Count).Select(i => records[i])
				.Where(r => (string)r["product"] == product)
				.OrderByDescending(r => (int)r["versionId"]).ToArray();
		}

		// The latest release's build number: installerInformation/versionId.
		static string latest(Call call, string product)
		{
			var release = releases(call, product).FirstOrDefault();
			if (release == null)
				return "";	// no release yet: an empty document (the Updater finds no version)
			return new XElement("installerInformation", new XElement("versionId", (int)release["versionId"])).ToString();
		}

		// The releases after the caller's build, newest first: each a version, its publishing date and its notes.
		static string changelog(Call call, string product)
		{
			int current;
			if (!int.TryParse(call["item"], out current))
				throw new ApiException(amazon.lib.Result.InvalidParameters, "not a build number: " + call["item"]);
			return new XElement("changelog", releases(call, product).Where(r => (int)r["versionId"] > current)
				.Select(r => new XElement("release",
					new XElement("version", (string)r["version"]),
					new XElement("published", (string)r["published"]),
					new XElement("content", (string)r["content"])))).ToString();
		}

		[Api("update/v4/viewer")]
		static string Viewer(Call call)
		{
			return latest(call, "viewer");
		}

		[Api("update/v4/editor")]
		static string Editor(Call call)
		{
			return latest(call, "editor");
		}

		[Api("update/v4/changelog/viewer/*")]
		static string ViewerChangelog(Call call)
		{
			return changelog(call, "viewer");
		}

		[Api("update/v4/changelog/editor/*")]
		static string EditorChangelog(Call call)
		{
			return changelog(call, "editor");
		}
	}
}
