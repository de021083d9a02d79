/*
 * Message composer for a marker: a multiline text field sits below a stack of attachment rows
 * inside a scroll view. Adding or removing attachments, and text edits that change the wrapped
 * height, all end in RepositionContent. That method lays out the rows and the text, resizes the
 * scroll area and raises contentRepositioned. Row GameObjects carry a three-digit index prefix,
 * which RepositionAttaches renumbers after a removal. Clear disposes the attachment data, while
 * ClearOnSend destroys only the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using UnityEngine;
using ui.text;
using vim;

public class MarkerMessageContent : MonoBehaviour
{
	public enum eAttachType
	{
		PDF,
		PHOTO,
		IMG
	}

	public class Attach
	{
		public Marker.AttachmentComment attach;
		public eAttachType type;
		public Attach (Marker.AttachmentComment attach, eAttachType type)
		{
			this.attach = attach;
			this.type = type;
		}
	}

	[SerializeField] private MarkerMessageAttach 	attachPrefab;

	[SerializeField] private MultilineField			text;
	[SerializeField] private iGUIElement			attachesContainer;
	[SerializeField] private iGUIScrollView			scroll;

	private float lastTextHeight;
	public event Action contentRepositioned;
	public event Action enterPressed;

	public List<MarkerMessageAttach> attaches { get; private set; }

	void Awake ()
	{
		attaches = new List<MarkerMessageAttach>();
		text.valueChangeCallback += OnMessageTextChanged;
		// Enter is forwarded only when enterPressed has a subscriber.
		text.enterKeyCallback	 += (TextControl x) => { if (enterPressed != null) enterPressed(); };
	}

	public void SetFocusOnText()
	{
		text.focus();
	}

	public void UnfocusText()
	{
		text.unFocus();
	}

	public void AddAttach (Attach attachEnvelope)
	{
		GameObject	obj 	= Instantiate(attachPrefab.gameObject) as GameObject;
		var 		attach  = obj.GetComponent<MarkerMessageAttach>();
		// The name is prefixed with the current count, so the third row becomes "002." plus its
		// name; RepositionAttaches relies on this four-character prefix.
		obj.name = string.Format("{0:000}.{1}", attaches.Count, obj.name);
		obj.transform.parent = attachesContainer.transform;

		attach.Init(attachEnvelope);
		// The closure captures this row, so its delete button removes exactly this row.
		attach.deleteClicked += () => OnAttachDeleteClicked(attach);

		attaches.Add(attach);
		RepositionContent();
		
		SetFocusOnText();
	}

	public void SetText (string str)
	{
		text.Value = str;
	}

	public string GetText ()
	{
		return text.Value;
	}

	public float areaHeight
	{
		get { return scroll.areaHeight; }
	}

	public void ClearOnSend ()
	{
		Clear(false);
	}

	public void Clear ()
	{
		Clear(true);
	}

	void Clear (bool dispose)
	{
		attaches.ForEach(attach => 
		{
			if (dispose) attach.Dispose();
			// The row is detached before Destroy because Destroy completes only at the end of the
			// frame, and the later refreshRect must no longer see the row.
			attach.transform.parent = null;
			Destroy(attach.gameObject);
		});
		text.Value = string.Empty;
		attaches.Clear();
		RepositionAttaches();
		RepositionContent();
	}

	void OnAttachDeleteClicked (MarkerMessageAttach attach)
	{
		attach.Dispose();
		attach.transform.parent = null;
		Destroy(attach.gameObject);
		attaches.Remove(attach);
		RepositionAttaches();
		RepositionContent();
	}

	void RepositionAttaches ()
	{
		const int ID_HEADER_LENGTH = 4;
		for (int i = 0; i < attaches.Count; i++)
		{
			string prevName = attaches[i].gameObject.name;
			// The old four-character prefix is stripped and the new index is added, so after row
			// 000 is removed, "001.X" becomes "000.X".
			attaches[i].gameObject.name = string.Format("{0:000}.{1}", i, prevName.Substring(ID_HEADER_LENGTH));
		}

		attachesContainer.refreshRect();
	}

	void OnMessageTextChanged (TextControl text)
	{
		GUIContent cont = new GUIContent(text.Value);
		float textHeight = text.Style.CalcHeight(cont, this.text.getAbsoluteRect().width);

		// Only a change in wrapped height triggers a relayout, not every keystroke.
		if (lastTextHeight != textHeight)
		{
			lastTextHeight = textHeight;
			RepositionContent();
		}
	}

	void RepositionContent ()
	{
		float topHeight = 0;
		float bottomHeight = 0;

		if (attaches.Any())
			bottomHeight += attaches.Count * 39;

		this.text.setY(bottomHeight);
		topHeight += bottomHeight;
		
		GUIContent cont = new GUIContent(text.Value);
		float textHeight = text.Style.CalcHeight(cont, this.text.getAbsoluteRect().width);
		textHeight += 17; // space
		this.text.setHeight(textHeight);
		topHeight += textHeight;

		// The scroll position moves by the growth of the content: content growing from 100 to 130
		// scrolls down by 30.
		float deltaH = topHeight - scroll.areaHeight;

		scroll.areaHeight = topHeight;
		scroll.setVerticalScrollPosition(scroll.scrollPosition.y + deltaH);

		// The event is raised without a null check, so a subscriber must be attached before the
		// first relayout.
		contentRepositioned();
	}
}
