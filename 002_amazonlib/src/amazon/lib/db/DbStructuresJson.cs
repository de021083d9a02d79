/*
 * Defines the JSON shapes for revisions, contents, documents and document parts, and converts them
 * to and from vib.db rows. Each "JsonTo" class is filled from a row for sending. Its subclass adds
 * revision_uuid and a get() that turns received JSON back into a row. Enums travel as ints, and
 * byte[] locations travel as Base64 strings through UtilsJson, so a malformed Base64 string
 * becomes a null location instead of an exception.
 */
using System;
using vib.db;

namespace amazon.lib.db
{
	#region Projects and Revisions
	[Serializable]
	public class ProjectRevJson
	{
		public string uuid { get; set; }
		public int number { get; set; }
		public Author author { get; set; }
		//string: YYYY-MM-DD hh:mm:ss
		public string created { get; set; }
		public string notes { get; set; }
		public string description { get; set; }
		public string project_version { get; set; }
		public string home_viewpoint_uuid { get; set; }
		public int size { get; set; }

		public int id { get; set; }

		[Serializable]
		public class Author
		{
			public int id { get; set; }
			public string fullname { get; set; }
			public string email { get; set; }
			public string avatar { get; set; }
			public string firstname { get; set; }
			public string lastname { get; set; }
			public string role { get; set; }
			public bool frozen { get; set; }
		}

		/// <summary>
		/// Builds a ProjectRev from the JSON; the author is reduced to its email, and size, id and
		/// the other author fields are not copied.
		/// </summary>
		public ProjectRev get()
		{
			var info = new ProjectRev
			{
				uuid = uuid,
				number = number,
				notes = notes,
				description = description,
				project_version = project_version,
				home_viewpoint_uuid = home_viewpoint_uuid,
			};
			if (author != null)
				info.author = author.email;

			// created stays DateTime.MinValue when the string is null or DateTime.TryParse rejects
			// it.
			info.created = DateTime.MinValue;
			DateTime dt;
			if (created != null && DateTime.TryParse(created, out dt))
				info.created = dt;
			return info;
		}
	}

	[Serializable]
	public class ContentJsonTo
	{
		public string uuid { get; set; }
		public int type { get; set; }
		public string location { get; set; }

		public ContentJsonTo(vib.db.Content row)
		{
			uuid = row.uuid;
			// The enum is stored as its integer value; get() in the subclass casts it back.
			type = (int)row.content_type;
			location = UtilsJson.LocationToString(row.location);
		}

		public ContentJsonTo()
		{
			
		}
	}

	[Serializable]
	public class ContentJson : ContentJsonTo
	{
		public string revision_uuid { get; set; }
		public int id { get; set; }

		/// <summary>
		/// Reverses the row constructor; revision_uuid and id are not carried into the row.
		/// </summary>
		public vib.db.Content get()
		{
			var row = new vib.db.Content
			{
				uuid = uuid,
				content_type = (vib.db.ContentType)type,
				location = UtilsJson.LocationToBytes(location),
			};
			return row;
		}
	}
	#endregion
	#region Document
	[Serializable]
	public class DocumentJsonTo
	{
		public string uuid { get; set; }
		public string external_uuid { get; set; }
		public int type { get; set; }

		public DocumentJsonTo(vib.db.Document row)
		{
			uuid = row.uuid;
			external_uuid = row.external_uuid;
			type = (int)row.type;
		}

		public DocumentJsonTo()
		{
			
		}
	}

	[Serializable]
	public class DocumentJson : DocumentJsonTo
	{
		public string revision_uuid { get; set; }
		public vib.db.Document get()
		{
			var row = new vib.db.Document
			{
				uuid = uuid,
				external_uuid = external_uuid,
				type = (vib.db.DocumentType)type,
			};
			return row;
		}
	}

	[Serializable]
	public class DocumentContentJsonTo
	{
		public string uuid { get; set; }
		public string document_uuid { get; set; }
		public int type { get; set; }
		public int subtype { get; set; }
		public string location { get; set; }

		/// <summary>
		/// document_uuid comes from the caller, not the row, and links this content to its parent
		/// document in the JSON.
		/// </summary>
		public DocumentContentJsonTo(vib.db.DocumentContent row, string document_uuid)
		{
			uuid = row.uuid;
			type = (int)row.type;
			subtype = (int)row.sub_type;
			this.document_uuid = document_uuid;
			location = UtilsJson.LocationToString(row.location);
		}

		public DocumentContentJsonTo()
		{
			
		}
	}

	[Serializable]
	public class DocumentContentJson : DocumentContentJsonTo
	{
		public string revision_uuid { get; set; }

		public vib.db.DocumentContent get()
		{
			var row = new vib.db.DocumentContent
			{
				uuid = uuid,
				type = (vib.db.DocumentContentType)type,
				sub_type = (vib.db.DocumentContentSubType)subtype,
				location = UtilsJson.LocationToBytes(location),
			};
			return row;
		}
	}
	#endregion
	#region DocumentPart
	[Serializable]
	public class DocumentPartJsonTo
	{
		public string uuid { get; set; }
		public string external_uuid { get; set; }
		public string document_uuid { get; set; }
		public int type { get; set; }

		/// <summary>
		/// As with document content, the parent's uuid is supplied by the caller and only kept on
		/// the JSON side.
		/// </summary>
		public DocumentPartJsonTo(vib.db.DocumentPart row, string document_uuid)
		{
			uuid = row.uuid;
			external_uuid = row.external_uuid;
			type = (int)row.type;
			this.document_uuid = document_uuid;
		}

		public DocumentPartJsonTo()
		{
			
		}
	}

	[Serializable]
	public class DocumentPartJson : DocumentPartJsonTo
	{
		public string revision_uuid { get; set; }

		public vib.db.DocumentPart get()
		{
			var row = new vib.db.DocumentPart
			{
				uuid = uuid,
				external_uuid = external_uuid,
				type = (vib.db.DocumentPartType)type,
			};
			return row;
		}
	}

	[Serializable]
	public class DocumentPartContentJsonTo
	{
		public string uuid { get; set; }
		public string document_part_uuid { get; set; }
		public int type { get; set; }
		public int subtype { get; set; }
		public string location { get; set; }

		public DocumentPartContentJsonTo(vib.db.DocumentPartContent row, string document_part_uuid)
		{
			uuid = row.uuid;
			type = (int)row.type;
			subtype = (int)row.sub_type;
			this.document_part_uuid = document_part_uuid;
			location = UtilsJson.LocationToString(row.location);
		}

		public DocumentPartContentJsonTo()
		{
			
		}
	}

	[Serializable]
	public class DocumentPartContentJson : DocumentPartContentJsonTo
	{
		public string revision_uuid { get; set; }

		public vib.db.DocumentPartContent get()
		{
			// Document part contents reuse the same DocumentContentType and DocumentContentSubType
			// enums as document contents.
			var row = new vib.db.DocumentPartContent
			{
				uuid = uuid,
				type = (vib.db.DocumentContentType)type,
				sub_type = (vib.db.DocumentContentSubType)subtype,
				location = UtilsJson.LocationToBytes(location),
			};
			return row;
		}
	}
	#endregion

	public static class UtilsJson
	{
		public static string LocationToString(byte[] location)
		{
			// Null maps to null in both directions, so rows without a location survive the round
			// trip.
			if (location == null)
				return null;
			else
				return Convert.ToBase64String(location);
		}

		public static byte[] LocationToBytes(string location)
		{
			if (location == null)
				return null;
			else
				try
				{
					return Convert.FromBase64String(location);
				}
				catch (Exception ex)
				{
					Log.Write(ex.ToString());
					return null;
				}
		}
	}
}
