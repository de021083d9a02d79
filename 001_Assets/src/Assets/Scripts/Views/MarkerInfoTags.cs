/*
 * Tags row in the marker info panel. Refersh joins the tags with commas, treating a null list as
 * empty, and then grows the container to fit the wrapped text. ToggleSingleView relabels the edit
 * button Edit or Add, and its clicks raise onEdit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using ui.common;
using UnityEngine;
using vim;

[RequireComponent(typeof(iGUIElement))]
public class MarkerInfoTags : MonoBehaviour
{
	[NonSerialized]
	public iGUIElement container;

	[SerializeField]
	private iGUILabel text;

	[SerializeField]
	private Element editButton;

	[SerializeField]
	private StyleController  editLabel;

	public event Action onEdit;

	void Awake ()
	{
		container = GetComponent<iGUIElement>();
		editButton.clickCallback += OnEditClicked;
	}

	void OnEditClicked ()
	{
		if (onEdit != null)
			onEdit();
	}

	public void Refersh (List<string> tags)
	{
		if (tags == null)
			tags = new List<string>();

		string str = string.Empty;
		if (tags.Any())
		{
			// Every tag except the last gets a trailing comma, so [a, b, c] gives "a, b, c" and an
			// empty list gives an empty string.
			for (int i = 0; i < tags.Count - 1; i++)
				str += tags[i] + ", ";
			str += tags.Last();
		}

		text.label.text = str;
		RefreshHeight();
	}

	public void ToggleSingleView (bool single)
	{
		editLabel.SetText(single ? "Edit" : "Add");
	}

	void RefreshHeight ()
	{
		GUIContent cont = new GUIContent(text.label.text);
		float textHeight = text.style.CalcHeight(cont, text.getAbsoluteRect().width);

		// The container keeps 51 units above the text and 9 below it, so 20-unit text gives 80;
		// refreshRect lets the parent lay out again.
		container.setHeight(51 + textHeight + 9);
		container.container.refreshRect();
	}

	public bool Passive
	{
		get
		{
			if (editButton != null)
				return editButton.Active;
			return false;
		}
		set
		{
			if (editButton != null)
				editButton.Passive = value;
		}
	}
}
