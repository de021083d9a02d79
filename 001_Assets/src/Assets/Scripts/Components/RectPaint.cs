/*
 * Draws an outline rectangle between two screen points using four iGUI line panels.
 * RefreshRectSize stores the thickness that later RefreshRect calls reuse.
 */
using UnityEngine;
using iGUI;

public class RectPaint : MonoBehaviour
{
    [SerializeField]
    iGUIPanel horisontalTopLine;
    [SerializeField]
    iGUIPanel horisontalBottomLine;
    [SerializeField]
    iGUIPanel verticalLeftLine;
    [SerializeField]
    iGUIPanel verticalRightLine;

    private int curThickness = 2;

    public void SetColor(Color col)
    {
        horisontalTopLine.backgroundColor = col;
        horisontalBottomLine.backgroundColor = col;
        verticalLeftLine.backgroundColor = col;
        verticalRightLine.backgroundColor = col;
    }

    public void RefreshRectSize(int thickness)
    {
        curThickness = thickness;

        // Half the thickness, truncated: thickness 3 gives an offset of 1.
        var tOffset = (int)(thickness * 0.5f);

        horisontalBottomLine.setMargin(new RectOffset(-tOffset, -tOffset, -tOffset, tOffset));
        horisontalTopLine.setMargin(new RectOffset(-tOffset, -tOffset, -tOffset, tOffset));
        verticalLeftLine.setMargin(new RectOffset(-tOffset, tOffset, -tOffset, -tOffset));
        verticalRightLine.setMargin(new RectOffset(-tOffset, tOffset, -tOffset, -tOffset));
    }

    public void RefreshRect(Vector2 startPoint, Vector2 endPoint)
    {
        // Points are ordered by y only, so minPoint's x can exceed maxPoint's and the width can
        // come out negative.
        var minPoint = endPoint.y < startPoint.y ? endPoint : startPoint;
        var maxPoint = endPoint.y < startPoint.y ? startPoint : endPoint;

        var tOffset = (int)(curThickness * 0.5f);

        horisontalBottomLine.setMargin(new RectOffset(-tOffset, -tOffset, -tOffset, tOffset));
        horisontalTopLine.setMargin(new RectOffset(-tOffset, -tOffset, -tOffset, tOffset));
        verticalLeftLine.setMargin(new RectOffset(-tOffset, tOffset, -tOffset, -tOffset));
        verticalRightLine.setMargin(new RectOffset(-tOffset, tOffset, -tOffset, -tOffset));

        // Keeps the rectangle 96 pixels plus the offset clear of the screen's top edge.
        maxPoint.y = Mathf.Min(maxPoint.y, Screen.height - 96 - tOffset);

        var diff = maxPoint - minPoint;

        // Screen2Gui flips y to a top-left origin, then 48 is subtracted. With screen height 1000
        // and points (100,200) to (300,500), minPos is (100,752), maxPos is (300,452), and the
        // size is 200 by 300.
        var minPos = Screen2Gui(minPoint) - new Vector2(0, 48);
        var maxPos = Screen2Gui(maxPoint) - new Vector2(0, 48);

        if (diff.x < 2f && diff.x > -2f)
        {
            // Sizes under 2 in either sign become ±2; Mathf.Sign(0) is 1, so zero becomes 2.
            diff.x = 2f * Mathf.Sign(diff.x);
        }

        if (diff.y < 2f && diff.y > -2f)
        {
            diff.y = 2f * Mathf.Sign(diff.y);
        }

        horisontalBottomLine.setPositionAndSize(new Rect(minPos.x, minPos.y, diff.x, curThickness));
        horisontalTopLine.setPositionAndSize(new Rect(minPos.x, maxPos.y, diff.x, curThickness));
        verticalLeftLine.setPositionAndSize(new Rect(minPos.x, maxPos.y, curThickness, diff.y));
        verticalRightLine.setPositionAndSize(new Rect(maxPos.x, maxPos.y, curThickness, diff.y));
    }

    Vector2 Screen2Gui(Vector3 mousePos)
    {
        var mpp = (Vector2)mousePos;
        mpp.y = Screen.height - mpp.y;
        return mpp;
    }
}
