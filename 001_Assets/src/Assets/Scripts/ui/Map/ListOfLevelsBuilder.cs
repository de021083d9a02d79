/*
 * A coroutine that instantiates the prefab for each level in the scene definition, initializes it,
 * and hands it to the callback. It yields cumulative progress after each item.
 */
using UnityEngine;
using aux;
using System;
using System.Collections;
using vim;

public class ListOfLevelsBuilder : MonoBehaviour
{
    public GameObject itemPrefab;

    T CreateItem<T>() where T : Component
    {
        GameObject gameObject = GameObject.Instantiate(itemPrefab) as GameObject;
        if (gameObject == null)
            return null;
        return gameObject.GetComponent<T>();
    }

    public IEnumerator BuildItems(System.Action<LevelElement> actionOnTheItem)
    {
        if (actionOnTheItem == null)
        {
            yield break;
        }

        var sdef = SceneBuilder2.Instance.GetSceneDef();

        var layers = sdef.levels;

        float progress = 0f;
        // With 4 levels the yields are 0.25, 0.5, 0.75 and 1. A failed instantiation skips its
        // yield, so progress then stops short of 1.
        float step = 1f / layers.Count;

        foreach (var layer in layers)
        {
            LevelElement item = CreateItem<LevelElement>();
            if (item == null)
                continue;

            item.Initialize(layer);
            actionOnTheItem(item);

            yield return progress += step;
        }
    }
}
