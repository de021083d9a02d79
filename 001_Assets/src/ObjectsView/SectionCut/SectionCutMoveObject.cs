/*
 * Caches the materials of a handle made of two cones and a sphere, so its parts can be recolored
 * one by one or together. SectionCut reads rightConeTransform to stretch its connecting cylinder
 * and calls SetColor on selection.
 */
using UnityEngine;

public class SectionCutMoveObject : MonoBehaviour
{
    private Material leftConeMaterial;
    private Material rightConeMaterial;
    private Material sphereMaterial;
    public Transform rightConeTransform;

    [SerializeField]
    public GameObject rightCone;
    [SerializeField]
    public GameObject leftCone;
    [SerializeField]
    public GameObject centerSphere;

    /// <summary>
    /// Must run before any color setter, because the material fields stay null until then.
    /// </summary>
    private void Awake()
    {
        rightConeTransform = rightCone.transform;
        rightConeMaterial = rightCone.GetComponent<MeshRenderer>().material;
        leftConeMaterial = leftCone.GetComponent<MeshRenderer>().material;
        sphereMaterial = centerSphere.GetComponent<MeshRenderer>().material;
    }

    public void SetRightConeColor(Color col)
    {
        rightConeMaterial.color = col;
    }
    public void SetLeftConeColor(Color col)
    {
        leftConeMaterial.color = col;
    }
    public void SetSphereColor(Color col)
    {
        sphereMaterial.color = col;
    }
    public void SetColor(Color col)
    {
        SetRightConeColor(col);
        SetLeftConeColor(col);
        SetSphereColor(col);
    }
}
