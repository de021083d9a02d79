/*
 * Pairs a Button with its Text label and exposes the click event and the label text as properties
 * that read and write the wrapped components directly.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace ui5
{
	[Serializable]
	public class TextButton5 : MonoBehaviour
	{
		public Button button;
		public Text label;

		public Button.ButtonClickedEvent onClick
		{
			get { return button.onClick; }
			set { button.onClick = value; }
		}

		public string text
		{
			get{ return label.text; }
			set { label.text = value; }
		}
	}  
}
