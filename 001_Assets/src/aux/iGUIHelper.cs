/*
 * Walks iGUI elements' container chains upward: an element is visible only if every link is
 * enabled and active, its path joins the names root-first, and its draw layer sums each link's
 * layer. The mouse check combines iGUIRoot's hovered element with that same visibility walk. List
 * items get a four-digit order prefix in their GameObject name, and any old prefix is stripped
 * first, so renaming can be repeated. The remaining helpers read the first touch, test for blank
 * strings and ask a GUIStyle for a text height.
 */
using System.Text.RegularExpressions;
using iGUI;
using UnityEngine;

/// <summary>
/// Helpers over iGUI elements: whether one is shown, its path, its draw layer, the mouse over the interface,
/// element names that keep their order, the touch that clicks, text measures.
/// </summary>
public static partial class iGUIHelper
{
	/// <summary>
	/// Matches exactly the prefix NameByOrder writes: four digits and a space at the very start of
	/// the name.
	/// </summary>
	private static readonly Regex orderPrefix = new Regex(@"^\d{4} ");

	/// <summary>Shown: the element and every container above it are enabled and active.</summary>
	public static bool IsVisible(this iGUIElement element)
	{
		// Any disabled or inactive link, from the element up to the topmost container, hides the
		// element.
		for (var e = element; e != null; e = e.container)
		{
			if (!e.enabled || !e.gameObject.activeInHierarchy)
				return false;
		}
		// A null element skips the loop, so it counts as not visible rather than visible.
		return element != null;
	}

	/// <summary>The element's path from the root: the names of its containers and its own, joined by '/'.</summary>
	public static string FullName(iGUIElement element)
	{
		string name = element.name;
		// Prepends each container's name: "Button" inside "Panel" inside "Root" gives
		// "Root/Panel/Button".
		for (var c = element.container; c != null; c = c.container)
			name = c.name + "/" + name;
		return name;
	}

	/// <summary>The layer the element is drawn in: its own added to its containers'.</summary>
	public static int Layer(iGUIElement element)
	{
		int layer = 0;
		// Layers 2, 1 and 0 up the chain give 3.
		for (var e = element; e != null; e = e.container)
			layer += e.layer;
		return layer;
	}

	/// <summary>Whether the mouse is over an enabled element of the interface (then the 3D view ignores it).</summary>
	public static bool IsMouseOverAnyElement
	{
		get
		{
			var over = iGUIRoot.mouseOverElement;
			// Hovering only the root itself counts as not over the interface.
			return over != null && !(over is iGUIRoot) && IsVisible(over);
		}
	}

	/// <summary>Names a new list item by its place, so that items keep their order ("0003 name").</summary>
	public static void NameByOrder(GameObject item, int order)
	{
		// The old prefix is removed before the new one is added: "0007 Row" with order 3 becomes
		// "0003 Row", and a plain "Row" also becomes "0003 Row".
		item.name = string.Format("{0:D4} {1}", order, orderPrefix.Replace(item.name, string.Empty));
		var element = item.GetComponent<iGUIElement>();
		// Items without an iGUIElement are only renamed.
		if (element != null)
			element.setOrder(order);
	}

	/// <summary>Gives a list item its new place after the list changed.</summary>
	public static void RenameByOrder(GameObject item, int order)
	{
		NameByOrder(item, order);
	}

	/// <summary>The first touch on the screen, if any.</summary>
	public static bool Touch(out TouchInput.Touch touch)
	{
		// With no touches, the out value is the default touch and the result is false.
		if (TouchInput.touchCount < 1)
		{
			touch = default(TouchInput.Touch);
			return false;
		}
		touch = TouchInput.GetTouch(0);
		return true;
	}

	public static bool IsNullOrWhiteSpace(string value)
	{
		// Trim removes whitespace, so "   " counts as blank in the same way as null or "".
		return string.IsNullOrEmpty(value) || value.Trim().Length == 0;
	}

	/// <summary>The height the content needs in the style at the width.</summary>
	public static float CalculateHeight(GUIContent content, GUIStyle style, float width)
	{
		return style.CalcHeight(content, width);
	}
}
