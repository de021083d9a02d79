/*
 * Draws a player pointer quad into the minimap camera before each cull, but only on MAP_SCREEN.
 * Its position follows the interactive camera, its rotation comes from MinimapController tilted by
 * the isometric angle, and its scale follows the orthographic size. Alpha fades as the camera
 * height moves away from the map clipping level.
 */
using UnityEngine;
using aux;
using application.logic;

public class MinimapRenderer : MonoBehaviour
{
    [SerializeField]
    Camera minimapCamera;

    Transform minimapCameraTransform;

    [SerializeField]
    Transform interactiveCamera;

    [SerializeField]
    Texture playerPointer;

    Mesh minimapMesh;
    Material minimapMaterial;

    int minimapLayer;

    [SerializeField]
    private float offset = 10;

    [SerializeField]
    private float scale1AtOrtosize = 1f;

    float angle = -5;

    float distanceToMinAlpha = 20f;

    float minAlpha = 0.3f;


    void Awake()
    {
        if (minimapCamera == null)
        {
            Debug.LogError("minimapCamera is null");
            minimapCamera = GetComponent<Camera>();
        }
        angle = Singleton<MinimapController>.Instance.IsometricAngle;
        // Replaces the serialized value: at screen height 1080 it is 16.875, so orthographic size
        // 33.75 draws the pointer at scale 2.
        scale1AtOrtosize = (Screen.height / 64f);
        minimapCameraTransform = minimapCamera.transform;

        minimapMesh = new Mesh();
        Vector3[] vertices = new Vector3[4];
        float v = 1f;
        // A 2-by-2 quad in the XZ plane centered on the origin, so the draw matrix alone sets its
        // placement and size.
        vertices[0] = new Vector3(v, 0f, v);
        vertices[1] = new Vector3(v, 0f, -v);
        vertices[2] = new Vector3(-v, 0f, -v);
        vertices[3] = new Vector3(-v, 0f, v);

        Vector2[] uv = new Vector2[4];
        uv[0] = new Vector2(0, 0);
        uv[1] = new Vector2(0, 1);
        uv[2] = new Vector2(1, 1);
        uv[3] = new Vector2(1, 0);

        minimapMesh.vertices = vertices;
        minimapMesh.SetIndices(new int[] { 0, 1, 2, 2, 3, 0 }, MeshTopology.Triangles, 0);
        minimapMesh.uv = uv;
        minimapMaterial = new Material(Shader.Find("Daltalia/SimpleTexture"));
        minimapMaterial.mainTexture = playerPointer;

        minimapLayer = LayerMask.NameToLayer("minimap");
    }

    void OnPreCull()
    {
        if (Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MAP_SCREEN)
            return;
        
        Color color = Color.white;
        color.a = GetPlayerAlpha();
        minimapMaterial.color = color;

        // Passing the camera makes the pointer render only in the minimap camera for this frame.
        Graphics.DrawMesh(minimapMesh, GetPlayerDrawMatrix(), minimapMaterial, minimapLayer, minimapCamera);
    }

	float GetPlayerAlpha()
	{
		float heightDistance = Mathf.Abs(Singleton<MinimapController>.Instance.LastCameraHeight() - SceneBuilder2.Instance.MapClippingLevel);
		// Distance is capped at 20: a distance of 10 gives 0.5 and alpha 0.65, and 20 or more
		// gives the minimum 0.3.
		float switchedHeightDistance = Mathf.Min(heightDistance, distanceToMinAlpha);
		float percent = switchedHeightDistance / distanceToMinAlpha;
		return Mathf.Lerp (1f, minAlpha, percent);
	}

	Matrix4x4 GetPlayerDrawMatrix()
	{
		// Pushed along the minimap camera's forward by offset minus the camera head's local
		// height.
		var pointerPosition = interactiveCamera.position + (offset - UnityHelpers.CameraHead.localPosition.y) * minimapCameraTransform.forward;
		
		var pointerRotation = Quaternion.Euler(angle, 0, angle) * Singleton<MinimapController>.Instance.LastInteractiveCameraRotation;
		
		var orthoScale = minimapCamera.orthographicSize / scale1AtOrtosize;
		var pointerScale = new Vector3(orthoScale, orthoScale, orthoScale);
		var m = Matrix4x4.TRS (pointerPosition, pointerRotation, pointerScale);
		return m;
	}
}
