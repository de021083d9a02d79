/*
 * Adds radio items at run time by cloning the first item under its parent, or by making a new
 * ButtonToggle5 object when the group is empty.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	/// <summary>
	/// A radio group whose items can also be added at run time (tab headers): a new item is a copy of the first one,
	/// given its id and title.
	/// </summary>
	public class ConvertibleRadioGroup5 : RadioGroup5
	{
		public RadioGroupItem5 Add(int id, string title)
		{
			var template = items != null && items.Length > 0 ? items[0] : null;
			var go = template != null ? Object.Instantiate(template.gameObject, template.transform.parent) : new GameObject(title, typeof(ButtonToggle5));
			var item = go.GetComponent<RadioGroupItem5>() ?? go.AddComponent<RadioGroupItem5>();
			item.Id = id;
			item.Selected = false;
			var text = go.GetComponentInChildren<Text>();
			if (text != null)
				text.text = title;
			// The item is appended to a rebuilt items array and subscribed to the group's action
			// handler. A repeated id is not checked.
			var list = new System.Collections.Generic.List<RadioGroupItem5>(items ?? new RadioGroupItem5[0]);
			list.Add(item);
			items = list.ToArray();
			item.OnAction += OnActionHandler;
			return item;
		}
	}
}
