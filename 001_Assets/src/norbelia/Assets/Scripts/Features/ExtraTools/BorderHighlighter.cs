/*
 * Highlights every iGUIPanel among this object's children by setting its background to
 * hightlightColor and saving each original color by index, so that Restore can put it back.
 */
using iGUI;
using ui.common;
using ui.buttons;
using UnityEngine;

public class BorderHighlighter : IHighlighter
{
  private iGUIPanel[] targets;
  public Color hightlightColor = Color.red;
  private Color[] backup;

  void Awake()
  {
    targets = GetComponentsInChildren<iGUIPanel>();
    // Panels are collected once. Panels added later are not highlighted.
    backup = new Color[targets.Length];
  }

  public override void HighLight()
  {
    // The early return keeps the saved colors from being overwritten by the highlight.
    if (Hightlighted)
      return;

    int i = 0;
    foreach (var item in targets)
    {
      backup[i++] = item.backgroundColor;
      item.backgroundColor = hightlightColor;
    }
    Hightlighted = true;
  }

  public override void Restore()
  {
    int i = 0;
    foreach (var item in targets)
    {
      item.backgroundColor = backup[i++];
    }
    Hightlighted = false;
  }
}
