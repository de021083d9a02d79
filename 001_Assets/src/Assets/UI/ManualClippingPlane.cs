/*
 * Each frame while enabled and a scene exists, this hands SceneBuilder2 a clipping plane through
 * this object's position, facing its up axis.
 */
using UnityEngine;

public class ManualClippingPlane : MonoBehaviour {

    [SerializeField]
    bool penabled = false;

    bool lastEnabled = false;

	// Use this for initialization
	void Start () {
        lastEnabled = penabled;
	}
	
	// Update is called once per frame
	void Update () {
        if (SceneBuilder2.Instance == null)
            return;

        lastEnabled = penabled;

        if (penabled)
        {
            Vector3 n = gameObject.transform.up;
            // The distance term is -dot(position, n), so the plane passes through the object. For
            // example, at (0,2,0) with up (0,1,0) it is -2.
            SceneBuilder2.Instance.SetClippingPlane(n,
                -Vector3.Dot(gameObject.transform.position, n), false);
            SceneBuilder2.Instance.renderDisableScreenshotRequest();
        }
	}
}
