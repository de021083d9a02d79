/*
 * A test helper that highlights a random share of all scene objects, each in its own random opaque
 * color, and removes that highlighting on request.
 */
using System.Collections.Generic;
using UnityEngine;

public class TestMultipleObjectsHighlighting : MonoBehaviour
{
    public void DrawPartOfObjectsIntoRandomColor(float part)
    {
        List<SceneBuilder2.ObjectColliderMem> objectsForDrawing = new List<SceneBuilder2.ObjectColliderMem>();
        var objects = SceneBuilder2.Instance.GetAllObjects();
        int count = Mathf.RoundToInt(part * objects.Count);

        // Selection sampling: walking from the end, each object is taken with probability equal to
        // picks left divided by objects left, so roughly count objects are chosen evenly. For
        // example, part 0.5 of 4 objects gives count 2, and the first check uses 2/4.
        for (int i = objects.Count; i > 0; --i)
        {
            float probability = 1f * count / i;
            if (Random.value <= probability)
            {
                --count;
                objectsForDrawing.Add(objects[i - 1]);
                if (count == 0)
                    break;
            }
        }

        List<Color> colorsForDrawing = new List<Color>();

        for (int i = 0; i < objectsForDrawing.Count; ++i)
        {
            float r = Random.value;
            float g = Random.value;
            float b = Random.value;
            colorsForDrawing.Add(new Color(r, g, b, 1));
        }

        ObjectHighlighter.Instance.HighLightObjects(objectsForDrawing, colorsForDrawing);
    }

    public void RemoveHighlighting()
    {
        ObjectHighlighter.Instance.RemoveHighlighting();
    }
}
