/*
 * Each frame copies the target's x and z onto this object while keeping its own y.
 */
using UnityEngine;

public class PersonTracker : MonoBehaviour
{
    [SerializeField]
    private Transform target;

    private Transform _transform;

    void Awake()
    {
        _transform = transform;
    }
    
    void Update ()
    {
        _transform.position = new Vector3(target.position.x, _transform.position.y, target.position.z);
    }
}
