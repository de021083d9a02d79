/*
 * Holds three prefab references, small, normal and big grass, assigned in the Inspector.
 */
using UnityEngine;

public class GrassGlobalSettings : MonoBehaviour
{
    public GameObject grassSmallPrefab;
    public GameObject grassNormalPrefab;
    public GameObject grassBigPrefab;

    void Start()
    {
       
    }

    void Update()
    {
    }
}
