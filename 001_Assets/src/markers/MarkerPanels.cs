/*
 * Declares the contracts through which GUIMarkers, the issue info and the issue chat drive one
 * another's panels and rows without knowing their concrete types.
 */
using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;

// The parts of the issue panels that GUIMarkers and the issue info and chat views share.

/// <summary>An element of the issue chat (or its top field) whose background the chat colours row by row.</summary>
public interface IGotBackground
{
	void SetBackground(Color color);
}

/// <summary>A panel that shows something to open or close (a picker, an edit panel).</summary>
public interface IToggleVisibilty
{
	void ToggleVisible(bool visible);
}

/// <summary>An edit panel of the issue info, shown instead of the basic info while it is open.</summary>
public interface iEditInfo : IToggleVisibilty
{
	bool IsOpen();
}

/// <summary>A panel of GUIMarkers that shows the selected issue (its info, its chat).</summary>
public interface iMarkerPanel
{
	bool IsVisible { get; }
	void Refresh(MarkerComponent comp);
	void Clear();
}

/// <summary>A message of the issue chat: one or more comments of one reporter, with its date line.</summary>
public interface iChatElement : IGotBackground
{
	/// <summary>
	/// gObject is the Unity object that holds the row, and mContainer is its iGUI element.
	/// </summary>
	GameObject gObject { get; }
	iGUIElement mContainer { get; }
	event Action OnClick;
	event Action heightChanged;
	GUIMarkerChat.eChatElement eType { get; }
	Color GetBackground { get; }
	DateTime Date { get; }
	List<Comment> GetComments();
	void RefreshCommonData(Comment comment);
	bool IsDateVisible();
	void ShowDate(DateTime date);
	void HideDate();
}

/// <summary>One attached file (a picture, a PDF) in a chat message.</summary>
public interface iMarkerAttachmentElement : IGotBackground
{
	GameObject gObject { get; }
	iGUIElement mContainer { get; }
	/// <summary>
	/// The comment that carries this attachment.
	/// </summary>
	Comment commentData { get; }
	void RefreshStatus();
}
