/*
 * Wraps the alternative gizmo objects of one ruler endpoint, of which Enable keeps exactly one
 * active and exposes through obj, transform and material. Switching type carries position,
 * rotation and scale over, so the endpoint does not jump.
 */
using UnityEngine;
using System.Collections.Generic;
using aux;

public class RulerEndpoint
{
    public enum Type {
        Sphere,
        Cone,
        LongCone
    }

    List<GameObject> objects;
    int currentIndx;
    public GameObject obj;
    public Transform transform;
    Material material;

    public RulerEndpoint(List<GameObject> objects)
    {
        this.objects = objects;
        objects.ForEach(ob=>
            {
                ob.SetActive(false);
            });
        // -1 means nothing has been enabled yet, so the first Enable has no previous transform to
        // copy.
        currentIndx = -1;
    }

    public void Enable (Type type)
    {
        int index = (int)type;
        // Already showing this type, so nothing changes.
        if (objects[index].activeSelf)
            return;

        for (int i = 0; i < objects.Count; ++i)
            objects[i].SetActive(i == index);

        obj = objects[index];
        Transform newtransform = obj.transform;

        material = obj.GetComponentInChildren<MeshRenderer>().material;
        
        if (currentIndx >= 0)
        {
            newtransform.position = transform.position;
            newtransform.rotation = transform.rotation;
            newtransform.localScale = transform.localScale;
        }

        transform = newtransform;
        currentIndx = index;
    }

    public void Destroy()
    {
        // Destroys every variant and empties the list; the endpoint must not be used afterwards.
        objects.ForEach(ob=>Object.Destroy(ob));
        objects.Clear();
    }

    public void SetColor(Color col)
    {
        // Colors only the currently enabled variant, so Enable must have run first.
        material.color = col;
    }
}
