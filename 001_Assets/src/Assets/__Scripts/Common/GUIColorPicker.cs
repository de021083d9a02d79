/*
 * Colour picker assembled from the generic picker, using ToggleColor as its toggle type.
 */
using UnityEngine;

public class GUIColorPicker : GUIPicker<Color, ToggleColor> {
}
