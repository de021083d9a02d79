/*
 * ActivityHost runs routing slips one at a time in a single coroutine. Each slip runs its items in
 * order, waits for every activity's DoWork to finish as a nested coroutine, then checks Succeeded.
 * The activities reach the rest of the app through singletons and wait by polling or through
 * events.
 */
using System.Collections;
using System.Collections.Generic;
using aux;
using UnityEngine;

// The light-weight saga the push notification handlers hand their work to: a routing slip of work items, each an
// activity with its arguments, run one after the other by the activity host; a slip stops at an activity that fails.
namespace LightWeightSaga
{
	public class WorkItemArguments : Dictionary<string, object>
	{
	}

	public abstract class Activity
	{
		/// <summary>
		/// False until the activity sets it, so an activity that never sets it stops its slip.
		/// </summary>
		public bool Succeeded { get; protected set; }

		public abstract IEnumerator DoWork(WorkItemArguments arguments);
	}

	public class WorkItem
	{
		public WorkItemArguments Arguments { get; private set; }
		public Activity Activity { get; private set; }

		public WorkItem(WorkItemArguments arguments, Activity activity)
		{
			Arguments = arguments;
			Activity = activity;
		}
	}

	public class RoutingSlip
	{
		readonly Queue<WorkItem> workItems;

		public RoutingSlip(IEnumerable<WorkItem> workItems)
		{
			// Process consumes this queue, so a slip runs only once.
			this.workItems = new Queue<WorkItem>(workItems);
		}

		public IEnumerator Process()
		{
			while (workItems.Count > 0)
			{
				var workItem = workItems.Dequeue();
				yield return workItem.Activity.DoWork(workItem.Arguments);
				if (!workItem.Activity.Succeeded)
				{
					Debug.LogWarning("Routing slip stopped at " + workItem.Activity.GetType().Name);
					yield break;
				}
			}
		}
	}

	public class ActivityHost : MonoBehaviour
	{
		readonly Queue<RoutingSlip> routingSlips = new Queue<RoutingSlip>();
		bool processing;

		public void AddRoutingSlip(RoutingSlip routingSlip)
		{
			routingSlips.Enqueue(routingSlip);
			// Slips added while the loop runs are picked up by it: add A, then B during A, and B
			// runs after A with no second loop.
			if (!processing)
				StartCoroutine(ProcessSlips());
		}

		IEnumerator ProcessSlips()
		{
			processing = true;
			while (routingSlips.Count > 0)
				yield return StartCoroutine(routingSlips.Dequeue().Process());
			processing = false;
		}
	}

	// Opens the cloud project whose id ("projectid") the notification holds and waits for it to load.
	public class OpenProjectActivity : Activity
	{
		public override IEnumerator DoWork(WorkItemArguments arguments)
		{
			bool loaded = false;
			System.Action<vib.Project> afterLoad = project => loaded = true;
			Singleton<ProjectOpener>.Instance.AfterLoad += afterLoad;
			// Subscribed before Open so the load's event is caught; if Open returns false, nothing
			// is awaited and the activity fails.
			if (Singleton<ProjectOpener>.Instance.Open(string.Empty, (string)arguments["projectid"]))
			{
				while (Singleton<ProjectOpener>.Instance.Buzy)
					yield return null;
			}
			Singleton<ProjectOpener>.Instance.AfterLoad -= afterLoad;
			Succeeded = loaded;
		}
	}

	// Opens the issue tracker and selects the issue whose GUID ("markerid") the notification holds once the markers are in.
	public class OpenMarkerActivity : Activity
	{
		public override IEnumerator DoWork(WorkItemArguments arguments)
		{
			var markerID = (string)arguments["markerid"];
			bool markersLoaded = false;
			System.Action<List<MarkerComponent>> markersAdded = markers => markersLoaded = true;
			Singleton<Markers2>.Instance.OnMarkersAdded += markersAdded;
			Singleton<ui.screens.SceneScreen>.Instance.OpenWithIssueTracker();
			// Waits for at least one OnMarkersAdded call, with no time limit.
			while (!markersLoaded)
				yield return null;
			Singleton<Markers2>.Instance.OnMarkersAdded -= markersAdded;
			foreach (var marker in Singleton<Markers2>.Instance.markers)
			{
				// Compares the GUID's string form with markerid; every match is opened, and a slip
				// with no match fails.
				if (marker.data.GUID.ToString() == markerID)
				{
					Singleton<GUIMarkers>.Instance.OpenMarkersAndPanels(marker, true, false);
					Succeeded = true;
				}
			}
		}
	}
}
