/*
 * Data shapes that the GUI and viewer code exchange with the project: a team member parsed from
 * loosely keyed web JSON, and a misc file item whose identity is its guid when it has one and its
 * id with title otherwise. Also a comparer that orders misc file JSON strings by title, and a view
 * point. TeamUser's private helpers try several key spellings in order and take the first value
 * that is present and non-null.
 */
using System;
using System.Collections.Generic;

namespace vib
{
	// The project's people and documents as the viewer and the GUI show them: team members, misc files
	// (screenshots, tracks, views), sheets, tracks and CAD documents.
	public abstract partial class Project
	{
		/// <summary>
		/// Names the roles of a content body's paths; ImageContent and TrackContent list them in
		/// the order of their paths.
		/// </summary>
		public enum ContentSubtype
		{
			_ = 0, imgThumb, imgStilStream, tx, RASTER, VDF, Sheet, S_PV, JSON_FOLDER, WORKING_SHEET,
			TrackingInfo, TrackingSoundFile, NGT_UserInitiated,
		}

		public enum RequestImportModelResult { Ok, NoChanges, Error, Later, NoViewerOpened }

		// a member of the project's team; AccessLevel holds an amazon.lib.ProjectAccess value (-1: no rights yet)
		[Serializable]
		public class TeamUser
		{
			public int UserId;
			public int MemberId;
			public string EMail;
			public string FullName;
			public int Role;
			public int AccessLevel = -1;
			public bool Invited;
			public bool Frozen;
			public string AvatarUrl;

			public TeamUser() { }

			// from the web API's team entry
			public TeamUser(LitJson.JsonData d)
			{
				// Each pair of keys covers two spellings of the same field; the first one present
				// with a non-null value is used.
				UserId = getInt(d, "id", "user_id");
				MemberId = getInt(d, "member_id", "license_member_id");
				EMail = getString(d, "email");
				FullName = getString(d, "fullname", "full_name");
				// Without a full name, the first and last names are joined and trimmed, so Ann
				// with no last name gives "Ann". With neither name, the result is empty, not null.
				if (string.IsNullOrEmpty(FullName))
					FullName = (getString(d, "firstname") + " " + getString(d, "lastname")).Trim();
				Role = getInt(d, "role");
				// The -1 default survives only when neither key exists; a value that is present
				// but not numeric becomes 0.
				AccessLevel = d.Keys.Contains("access_level") || d.Keys.Contains("access") ? getInt(d, "access_level", "access") : -1;
				Invited = getBool(d, "invited", "pending");
				Frozen = getBool(d, "frozen");
				AvatarUrl = getString(d, "avatar", "avatar_url");
			}

			static LitJson.JsonData get(LitJson.JsonData d, string[] keys)
			{
				foreach (var k in keys)
					if (d.Keys.Contains(k) && d[k] != null)
						return d[k];
				return null;
			}

			static string getString(LitJson.JsonData d, params string[] keys)
			{
				var v = get(d, keys);
				return v == null ? null : v.ToString();
			}

			static int getInt(LitJson.JsonData d, params string[] keys)
			{
				int i;
				var v = get(d, keys);
				// Parses the value's text, so both 7 and "7" give 7; a missing or non-numeric
				// value gives 0.
				return v != null && int.TryParse(v.ToString(), out i) ? i : 0;
			}

			static bool getBool(LitJson.JsonData d, params string[] keys)
			{
				var v = get(d, keys);
				// Only "1" and "true" in any letter case give true; 0, "yes" or a missing key give
				// false.
				return v != null && (v.ToString() == "1" || v.ToString().ToLowerInvariant() == "true");
			}

			// a member to show: known by an e-mail and not frozen
			public bool IsValid() { return !string.IsNullOrEmpty(EMail) && !Frozen; }

			public override string ToString() { return string.Format("{0} <{1}> ({2})", FullName, EMail, AccessLevel); }
		}

		// a misc file of the project (screenshot, track, view, sheet) as the cloud lists it; type is its FileType's folder
		[Serializable]
		public class MiscFileItem
		{
			public int id;
			public string guid;
			public string title;
			public FileType type;
			public string previewImageLink;
			public string fullImageLink;
			public DateTime date;
			public long size;

			// what names the item in the lists: its guid, else its id
			public string Key { get { return guid ?? id.ToString(System.Globalization.CultureInfo.InvariantCulture); } }

			public override bool Equals(object obj)
			{
				var o = obj as MiscFileItem;
				// With a guid on this item, only the guids are compared; without one, the id and
				// the title must both match. GetHashCode follows the same split, so equal items
				// hash alike.
				return o != null && (guid != null ? guid == o.guid : id == o.id && title == o.title);
			}

			public override int GetHashCode() { return guid != null ? guid.GetHashCode() : id ^ (title ?? "").GetHashCode(); }
		}

		// orders screenshots (kept as JSON of MiscFileItem) by title, as their equality compares them
		public class ScreenshotComparer : IComparer<string>
		{
			public int Compare(string x, string y)
			{
				// Both strings are parsed on every comparison, so sorting n items parses about
				// 2·n·log n times. Null titles come first under ordinal comparison.
				var a = LitJson.JsonMapper.ToObject<MiscFileItem>(x);
				var b = LitJson.JsonMapper.ToObject<MiscFileItem>(y);
				return string.CompareOrdinal(a.title, b.title);
			}
		}

		// a view point saved in the project: its place in the documents tree and what it shows
		[Serializable]
		public partial class ViewPoint
		{
			public string UUID { get; set; }
			public string title;
			/// <summary>
			/// Initialised so a new view point has an empty path, not null.
			/// </summary>
			public List<string> path { get; set; } = new List<string>();
			public vim.SViewPoint sViewPoint;
		}


	}
}
