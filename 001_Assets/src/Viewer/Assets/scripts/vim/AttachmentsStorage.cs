/*
 * Maps each attachment comment to its marker, so an attachment can be traced back to that marker
 * for download and preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using UnityEngine;
using ui.common;
using vim;

public partial class AttachmentsStorage : MonoBehaviour {
	Dictionary<Marker.AttachmentComment, Marker> attach2marker = new Dictionary<Marker.AttachmentComment, Marker>();

	public List<Marker.AttachmentComment> GetAttaches() {
		return attach2marker.Keys.ToList();
	}

	/// <summary>
	/// Adds or overwrites entries for this marker's attachment comments. It never removes stale
	/// ones; DeleteMarker or Clear does that.
	/// </summary>
	public void RefreshAttaches(Marker marker) {
		var list = new List<Marker.AttachmentComment>();
		foreach (var comm in marker.notNullComments()) {
			var attach = comm as Marker.AttachmentComment;
			if(attach != null)
				list.Add(attach);
		}
		list.ForEach(a => { attach2marker[a] = marker; });
	}

	public Marker GetMarker(Marker.AttachmentComment comment) {
		if(comment == null)
			return null;
		Marker marker;
		if(attach2marker.TryGetValue(comment, out marker))
			return marker;
		return null;
	}

	/// <summary>
	/// onFinish runs after the request callback whatever its result, or immediately when no marker
	/// is found. Only ACTION_COMPLETE previews the file.
	/// </summary>
	public void ShowPDF(Marker.AttachmentComment comment, System.Action onFinish) {
		Marker marker = Singleton<AttachmentsStorage>.Instance.GetMarker(comment);
		if(marker != null) {
			Marker.api.RequestAttachment(marker, comment, false, (res, file_name) => {
				if (res == Result.ACTION_COMPLETE)
				{
					DocumentHelper.Preview(file_name);
				}
				if (onFinish != null)
					onFinish();
				} , true);
		} else if (onFinish != null)
			onFinish();
	}

	public void DeleteMarker(Marker marker) {
		// Copies the keys into a list first, so the dictionary is not changed while it is being
		// enumerated.
		var attaches = attach2marker.Keys.Where(k => attach2marker[k] == marker).ToList();
		attaches.ForEach(k => attach2marker.Remove(k));
	}

	public void Clear() {
		attach2marker.Clear();
	}
}
