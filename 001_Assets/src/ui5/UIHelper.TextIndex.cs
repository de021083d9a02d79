/*
 * Hit-tests a Unity UI text using IMGUI text measurement.
 */
using UnityEngine;
using UnityEngine.UI;

public static partial class UIHelper
{
	/// <summary>
	/// The index in text.text of the character at a screen position (Input.mousePosition: y up) over the text's
	/// rect, measured with a style of the text's font size; -1 when the position is outside the rect.
	/// </summary>
	public static int GetCharacterIndexFromPosition(Text text, Vector3 screenPosition)
	{
		var corners = new Vector3[4];
		text.rectTransform.GetWorldCorners(corners);
		var rect = Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
		if (!rect.Contains(screenPosition))
			return -1;
		var style = new GUIStyle { fontSize = text.fontSize, richText = text.supportRichText };
		// GUIStyle measures with y growing down from the top, while screen y grows up, so y is
		// mirrored inside the rect. With yMin 100, yMax 200 and the pointer at 180, y becomes 120,
		// that is 20 below the top.
		var fromTop = new Vector2(screenPosition.x, rect.yMax - screenPosition.y + rect.yMin);
		return style.GetCursorStringIndex(new Rect(rect.xMin, rect.yMin, rect.width, rect.height), new GUIContent(text.text), fromTop);
	}
}
