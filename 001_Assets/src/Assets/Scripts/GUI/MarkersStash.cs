/*
 * Keeps one piece of text per marker, keyed by the marker GUID as a string. Save replaces any
 * earlier entry after disposing it, Load returns null when nothing is stored, and ClearSavedData
 * disposes and drops an entry.
 */
using System.Collections.Generic;
using UnityEngine;

public class MarkersStash : MonoBehaviour
{
	private Dictionary<string, Data> markerId2Data = new Dictionary<string, Data>();
	
	public class Data
	{
		public string text;

		public Data(string text)
		{
			this.text = text;
		}
		
		public void Dispose()
		{

		}
	}

	public void Save(vim.Marker m, string text)
	{
		MarkersStash.Data data = new MarkersStash.Data(text);
		ClearSavedData(m);
		markerId2Data[m.GUID.ToString()] = data;
	}

	public MarkersStash.Data Load(vim.Marker m)
	{
		MarkersStash.Data data = null;
		markerId2Data.TryGetValue(m.GUID.ToString(), out data);
		return data;
	}

	public void ClearSavedData(vim.Marker m)
	{
		Data data;
		if (markerId2Data.TryGetValue(m.GUID.ToString(), out data))
		{
			data.Dispose();
			markerId2Data.Remove(m.GUID.ToString());
		}
	}
}
