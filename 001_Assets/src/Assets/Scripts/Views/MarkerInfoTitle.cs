/*
 * Title row in the marker info panel. Refersh sets the title and resizes the container to the
 * wrapped height of the text, and the edit button raises onEdit.
 */
using System;
using ui.common;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
public class MarkerInfoTitle : MonoBehaviour
{
	[NonSerialized]
	public iGUIElement container;

	[SerializeField]
	private iGUILabel text;

	[SerializeField]
	private Element editButton;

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

	public void Refersh (string title)
	{
		text.label.text = title;
		RefreshHeight();
	}

	void RefreshHeight ()
	{
		GUIContent cont = new GUIContent(text.label.text);
		float textHeight = text.style.CalcHeight(cont, text.getAbsoluteRect().width);

		// This uses the same 51 above and 9 below as the tags row, so a 32-unit title gives 92.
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
