using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace aux
{
	/// <summary>Conversions between the engine's vectors and planes and the issue model's (vim.Marker) and the library's (vim).</summary>
	public static partial class TypeHelper
	{
		public static vim.Marker.Vector3 ToMrkrV3(this Vector3 v)
		{
			return new vim.Marker.Vector3(v.x, v.y, v.z);
		}

		public static vim.Marker.Vector2 ToMrkrV2(this Vector2 v)
		{
			return new vim.Marker.Vector2(v.x, v.y);
		}

		public static Vector3 ToV3(this vim.Marker.Vector3 v)
		{
			return new Vector3(v.x, v.y, v.z);
		}

		public static Vector2 ToV2(this vim.Marker.Vector2 v)
		{
			return new Vector2(v.x, v.y);
		}

		public static Vector3 ToV3(this vim.Vector3 v)
		{
			return new Vector3(v.x, v.y, v.z);
		}

		public static string notNullTitle(this vim.Marker marker)
		{
			return marker.Title ?? string.Empty;
		}

		public static List<string> notNullWatchers(this vim.Marker marker)
		{
			return marker.Watchers ?? new List<string>();
		}

		public static List<string> notNullTags(this vim.Marker marker)
		{
			return marker.Tags ?? new List<string>();
		}

		public static List<vim.Marker.Comment> notNullComments(this vim.Marker marker)
		{
			return marker.Comments ?? new List<vim.Marker.Comment>();
		}

		public static bool IsPublic(this vim.Marker marker)
		{
			return marker.Visibility == vim.Marker.VisibilityEnum.PUBLIC;
		}

		/// <summary>The due date in local time (DateTime.MinValue: none set).</summary>
		public static DateTime DeadlineLocal(this vim.Marker marker)
		{
			return marker.Deadline == DateTime.MinValue ? DateTime.MinValue : marker.Deadline.ToLocalTime();
		}

		/// <summary>No due date is set (the issue model keeps DateTime.MinValue then).</summary>
		public static bool IsDeadlineNone(this DateTime deadline)
		{
			return deadline == DateTime.MinValue;
		}

		/// <summary>Names as one line, comma separated.</summary>
		public static string FormString(List<string> names)
		{
			return string.Join(", ", names.ToArray());
		}

		/// <summary>Whether the issue has something the user has not seen (itself or comments).</summary>
		public static bool ShowNotification(this vim.Marker marker)
		{
			return marker.Unread || marker.UnreadComments > 0;
		}

		/// <summary>The comments that carry a file (not the markups screenshots).</summary>
		public static List<vim.Marker.AttachmentComment> GetAttachments(List<vim.Marker.Comment> comments)
		{
			return comments.OfType<vim.Marker.AttachmentComment>().ToList();
		}

		public static bool IsTypeOf(vim.Marker.BaseAttachmentComment attachment, vim.Marker.BaseAttachmentComment.MimeEnum mime)
		{
			return attachment != null && attachment.MimeKind == mime;
		}

		/// <summary>The section plane keeps what the engine's plane cuts away (normal and distance negated).</summary>
		public static vim.Marker.Plane toMinusMarkerPlane(this Plane p)
		{
			return new vim.Marker.Plane((-p.normal).ToMrkrV3(), -p.distance);
		}
	}
}
