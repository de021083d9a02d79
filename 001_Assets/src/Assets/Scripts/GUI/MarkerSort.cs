/*
 * Static helpers for a group of markers: the IsSame checks tell whether every selected marker
 * shares one field value, GetDeadlineString formats a deadline, and the compare methods order
 * markers for sorting. MarkerCompare runs the three replaceable delegates first, secondary and
 * third in turn, so callers change the sort order by assigning other compare methods to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;
using services;
using Daltalia.Localization;

public static class MarkersHelper
{
	/// <summary>
	/// The default chain puts more notifications first, then newest created, then higher Id; third
	/// stays null, so markers still tied after secondary compare as 0.
	/// </summary>
	public static Func<vim.Marker, vim.Marker, int> first = MarkerCompareByNotificatoin;
	public static Func<vim.Marker, vim.Marker, int> secondary = MarkerCompareByCreatedDate;
	public static Func<vim.Marker, vim.Marker, int> third = null;
	
	public static bool IsSameSatuses(List<MarkerComponent> datas)
	{
		// An empty list counts as all the same, and every item is checked against the first item's
		// value.
		if (!datas.Any())
		{
			return true;
		}
		vim.Marker.StatusEnum compareTo = datas[0].data.Status;
		return datas.TrueForAll((MarkerComponent m) => {return m.data.Status == compareTo;});
	}
	
	public static bool IsSameDeadline(List<MarkerComponent> datas)
	{
		if (!datas.Any())
		{
			return true;
		}
		DateTime compareTo = datas[0].data.Deadline;
		// TimeSpan.Days truncates, so deadlines less than 24 hours apart match even on different
		// dates: 23 hours gives 0 and counts as the same, 25 hours gives 1.
		return datas.TrueForAll((MarkerComponent m) => {
			return (m.data.Deadline.Subtract(compareTo)).Days == 0;
		});
	}
	
	public static string GetDeadlineString(DateTime deadline)
	{
		if (deadline.IsDeadlineNone())
		{
			return UserText.None;
		}
		
		var culture = Singleton<LocalizationImpl>.Instance.currentCulture;
		// Converted to local time and written as day, abbreviated month and year in the current
		// localization culture.
		return deadline.ToLocalTime().ToString("dd/MMM/yyyy", culture);
	}
	
	public static bool IsSameAssignee(List<MarkerComponent> datas)
	{
		if (!datas.Any())
		{
			return true;
		}
		string compareTo = datas[0].data.Assigned;
		return datas.TrueForAll((MarkerComponent m) => {return m.data.Assigned == compareTo;});
	}
	
	public static bool IsSameReporter(List<MarkerComponent> datas)
	{
		if (!datas.Any())
		{
			return true;
		}
		string compareTo = datas[0].data.Reporter;
		return datas.TrueForAll((MarkerComponent m) => {return m.data.Reporter == compareTo;});
	}
	
	public static bool IsSameUserWatch(List<MarkerComponent> datas, out bool isWatcher)
	{
		// isWatcher stays false for an empty list; otherwise it holds the first marker's watch
		// state.
		isWatcher = false;
		if (!datas.Any())
		{
			return true;
		}
		Markers2 markers = Singleton<Markers2>.Instance;
		isWatcher = markers.UserIsWatcher(datas[0].data);
		var compareTo = isWatcher;
		return datas.TrueForAll((MarkerComponent m) => {return (markers.UserIsWatcher(m.data) == compareTo);});
	}
	
	public static bool IsSameVisibility(List<MarkerComponent> datas, out bool isPublic)
	{
		isPublic = false;
		if (!datas.Any())
		{
			return true;
		}
		isPublic = datas[0].data.IsPublic();
		var compareTo = isPublic;
		return datas.TrueForAll((MarkerComponent m) => {return (m.data.IsPublic() == compareTo);});
	}
	
	public class MarkerComparer : IComparer<MarkerElement2>
	{
	    public int Compare(MarkerElement2 x, MarkerElement2 y)
	    {
	        return MarkerCompare(x.markerComponent.data, y.markerComponent.data);
	    }
	}
	
	public static int MarkerCompare(MarkerElement2 m1, MarkerElement2 m2)
	{
	    return MarkerCompare(m1.markerComponent.data, m2.markerComponent.data);
	}

	public static int MarkerCompare(vim.Marker m1, vim.Marker m2)
	{
		// Each later comparer runs only on a tie. Example: if m1 has 2 notifications and m2 has 0,
		// first returns 0.CompareTo(2) = -1, so m1 sorts ahead.
		int v = first(m1, m2);
		if (v == 0)
		{
			int v2 = secondary(m1, m2);
			if (v2 == 0)
			{
				return third==null ? 0 : third(m1, m2);
			}
			return v2;
		}
		return v;
	}
	
	public static int MarkerCompareByNotificatoin(vim.Marker m1, vim.Marker m2)
	{
		int m1_notif = MarkerNotifications(m1);
		int m2_notif = MarkerNotifications(m2);
		// The arguments are reversed to give descending order.
		return m2_notif.CompareTo(m1_notif);
	}
	
	public static int MarkerCompareByCreatedDate(vim.Marker m1, vim.Marker m2)
	{
		// Newer Created dates sort first; equal dates fall back to descending Id, so equal dates
		// still get a definite order.
		int r = m2.Created.CompareTo(m1.Created);
		if (r == 0)
		{
			return m2.Id.CompareTo(m1.Id);
		}
		return r;
	}

	public static int MarkerCompareByStatus(vim.Marker m1, vim.Marker m2)
	{
		return ((int)m1.Status).CompareTo((int)m2.Status);
	}

	public static int MarkerCompareByAssigne(vim.Marker m1, vim.Marker m2)
	{
		vib.Project.TeamUser u1 = Singleton<AccountController>.Instance.FindUser(m1.Assigned);
		vib.Project.TeamUser u2 = Singleton<AccountController>.Instance.FindUser(m2.Assigned);
		// Markers whose assignee FindUser cannot resolve sort after resolved ones: only u2 null
		// gives -1, only u1 null gives 1, and both null tie. Resolved full names compare in
		// descending order.
		return (u1 == null || u2 == null) ? (u1 == u2 ? 0 : (u2==null ? -1:1)) : (u2.FullName.CompareTo(u1.FullName));
	}
	
	public static int MarkerCompareByDeadline(vim.Marker m1, vim.Marker m2)
	{
		bool m1noset = (m1.Deadline == DateTime.MinValue);
		bool m2noset = (m2.Deadline == DateTime.MinValue);
		// An unset deadline is DateTime.MinValue. Because false.CompareTo(true) is -1, markers
		// with a deadline come before those without, where a plain date comparison would put the
		// unset ones first.
		if (m1noset != m2noset)
		{
			return m1noset.CompareTo(m2noset);
		}
		return m1.Deadline.CompareTo(m2.Deadline);
	}
	
	/// <summary>
	/// Counts 0 to 2, one for an unread marker and one for unread comments, and counts only when
	/// ShowNotification is true.
	/// </summary>
	public static int MarkerNotifications(vim.Marker mrk)
	{
		int r = 0;
		if (mrk.ShowNotification())
		{
			if (mrk.Unread) r++;
			if (mrk.UnreadComments > 0) r++;
		}
		return r;
	}
}
