/*
 * Highlights the required iGUIPanel, and target2 if it is set, by swapping their background to
 * hightlightColor and restoring the saved color later.
 */
using iGUI;
using ui.common;
using UnityEngine;

namespace collaboration
{
  [RequireComponent(typeof(iGUIPanel))]
  public class RequestToSwapHighlighter : IHighlighter
  {
    private iGUIPanel target;
    public iGUIImage target2;
    public Color hightlightColor = Color.red;
    private Color backup;

    void Awake()
    {
      target = GetComponent<iGUIPanel>();
    }

    public override void HighLight()
    {
      // Repeat calls return early so that backup keeps the original color rather than the
      // highlight.
      if (Hightlighted)
        return;

      backup = target.backgroundColor;
      target.backgroundColor = hightlightColor;
      if (target2 != null)
        target2.backgroundColor = hightlightColor;
      Hightlighted = true;
    }

    public override void Restore()
    {
      // target2 gets the panel's saved color, not a color of its own.
      target.backgroundColor = backup;
      if (target2 != null)
        target2.backgroundColor = backup;
      Hightlighted = false;
    }
  }
}
