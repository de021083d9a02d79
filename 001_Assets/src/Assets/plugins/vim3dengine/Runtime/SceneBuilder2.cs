using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using iGUI;
using UnityEngine;
using vib;
using vim;
using Debug = UnityEngine.Debug;
using Obj = SceneBuilder2.Obj;
using Plane = UnityEngine.Plane;
using Rect = UnityEngine.Rect;
using Texture = UnityEngine.Texture;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder2
{
    private const string sunName = "Sun";
    public const float METER = 3.28084f;
    private const string StreamVIM = "StreamVIM";
    private const string CullingOffShaderSuffix = "_CullOff";
    private const string TransparencyShaderSuffix = "_alphablend";

    public SceneBuilder2()
    {
        collectItems = new List<ObjectColliderMem>();

        if (Instance != null) {
            Instance.Close();
        }
        THIS = this;
        initCycleBufMem();

#if !UNITY_METRO
        threadBvhProcessFrustum = threadBvhCallbackFrustum;
        threadBvhProcessColliderFrustum = threadBvhCallbackColliderFrustum;
        collectBvhProcess = collectBvhItem;
#endif
    }

    #region Events

    public static event Action<Material> UnityMaterialCreated;
    public static event Action<Material> UnityMaterialDestroyed;
    public static event Action<Mesh> UnityMeshCreated;
    public static event Action<Mesh> UnityMeshDestroyed;
    public static event Action<ObjectDef, Mesh, MaterialDef[], TextureDef[]> ObjectUpdatedByUnityMesh;
    public static event Action<bool> ClippingChanging;
    public static event Action ClippingModeChanged;
    public static event Action<bool> OnSceneRenderChanged;

    #endregion

    #region Collectione

    private List<ObjectColliderMem> collectItems;
    private int collectItemsCount;
    private int collect_layerMask;
    private QuantizedBvh.NodeOverlapCallback collectBvhProcess;
    private QuantizedBvh.NodeOverlapCallback collectBvhCallbackNearest;
    private QuantizedBvh.NodeOverlapCallback collectBvhCallbackRay;

    public bool beginCollectTriangles(Vector3 pUp, Vector3 pDown, float radius, Vector3 motion, int layerMask)
    {
        if (bvhColliders == null)
            return false;

        Monitor.Enter(unloadCollidersMonitor);
        if (fileMap.isUsed) {
            Monitor.Enter(fileMap_monitor);
            if (!FileMap_Map()) {
                Monitor.Exit(fileMap_monitor);
                Monitor.Exit(unloadCollidersMonitor);
                return false;
            }
        }

        collectItemsCount = 0;
        collect_layerMask = layerMask;

        Vector3 bottom = pDown;
        Vector3 up = pUp;

        if (motion.x > 0.0f)
            up.x += motion.x;
        else
            bottom.x += motion.x;

        if (motion.y > 0.0f)
            up.y += motion.y;
        else
            bottom.y += motion.y;

        if (motion.z > 0.0f)
            up.z += motion.z;
        else
            bottom.z += motion.z;

        Vector3 vecR = new Vector3(radius, radius, radius);
        bottom -= vecR;
        up += vecR;

        bvhColliders.reportAabbOverlappingNodex(collectBvhProcess, bottom, up);
        return true;
    }

    private void collectBvhItem(int subPart, int triangleIndex)
    {
        int ind = (subPart << 16) | triangleIndex;
        if (ind < 0 || ind >= objectsColliderList.Count) {
            return;
        }

        ObjectColliderMem ov = objectsColliderList[ind];
        if (!ov.error && ov.Loaded(this) && ov.enabled && !ov.transparency && (collect_layerMask & ov.layerMask) != 0)
        {
            if (collectItemsCount < collectItems.Count) {
                collectItems[collectItemsCount] = ov;
            }
            else {
                collectItems.Add(ov);
            }
            collectItemsCount++;
        }
    }

    public void endCollectTriangles()
    {
        collectItemsCount = 0;
        if (fileMap.isUsed) {
            Monitor.Exit(fileMap_monitor);
        }
        Monitor.Exit(unloadCollidersMonitor);
    }

    #endregion

    #region Raycast

    private const float ZERO_TOLERANCE = 0.000001f;

    private static Segment3 cur_segment_for_nearestSegment = new Segment3();

    private static Vector3[] cur_triangle_for_nearestSegment = new Vector3[3];

    private bool nearestPointInTrianglesCollected(Vector3 cUp, Vector3 cDown, float r, out Vector3 nearest, out Obj nearestObject)
    {
        bool isHit = false;
        nearest = new Vector3();
        nearestObject = null;
        Vector3 cur_nearest = new Vector3();
        Vector3 cur_nearest1 = new Vector3();
        
        float nearestDistance = 1e18f;

        int items = collectItemsCount;
        for (int i = 0; i < items; i++)
        {
            ObjectColliderMem ov = collectItems[i];
            Matrix4x4 invMatrix = ov.instanceInverseMatrix;

            Vector3 ol = invMatrix.MultiplyPoint3x4(cUp);
            Vector3 oe = invMatrix.MultiplyPoint3x4(cDown);
            float or = r * ov.invScale;

            if (ov.colliderMem.Nearest(ol, oe, or, ref cur_nearest, ref cur_nearest1))
            {
                cur_nearest = ov.instanceMatrix.MultiplyPoint3x4(cur_nearest);
                cur_nearest1 = ov.instanceMatrix.MultiplyPoint3x4(cur_nearest1);

                var curDistance = (cur_nearest - cur_nearest1).sqrMagnitude;
                if (nearestDistance > curDistance)
                {
                    nearestDistance = curDistance;
                    isHit = true;
                    nearest = cur_nearest;
                    nearestObject = ov;
                }
            }
        }

        return isHit;
    }

    private RayCast rayCast = new RayCast();

    private bool raycastCollected(Ray ray, out RaycastHitObj hit, float distance)
    {
        Vector3 endP = ray.GetPoint(distance);
        hit = new RaycastHitObj();

        float nearestDistance = 1e18f;
        int items = collectItemsCount;
        for (int i = 0; i < items; i++)
        {
            ObjectColliderMem ov = collectItems[i];
            Matrix4x4 invMatrix = ov.instanceInverseMatrix;

            Vector3 start = invMatrix.MultiplyPoint3x4(ray.origin);
            Vector3 end = invMatrix.MultiplyPoint3x4(endP);
            Vector3 normal = Vector3.zero;
            bool isFrontFace = false;
            float result = ov.colliderMem.Intersect(start, end, ref normal, ref isFrontFace);
            if (result > 0)
            {
                Ray hitRay = new Ray(start, invMatrix.MultiplyVector(ray.direction));
                Vector3 hitPosition = hitRay.GetPoint(result);

                Vector3 intersectObj = ov.instanceMatrix.MultiplyPoint3x4(hitPosition);

                float curDistance = (intersectObj - ray.origin).sqrMagnitude;
                if (nearestDistance > curDistance) {
                    nearestDistance = curDistance;
                    hit.obj = ov;
                }
            }
        }

        if (hit.obj != null) {
            hit.distance = Mathf.Sqrt(nearestDistance);
            hit.point = ray.GetPoint(hit.distance);
            return hit.distance <= distance;
        }

        return false;
    }

    public bool NearestPointInTrianglesCollected(Vector3 center, float r, float h, out Vector3 nearest, out Obj nearestObject)
    {
        float center_h2 = h * 0.5f;
        float h2 = center_h2 - r;
        if (h2 < 0)
        {
            h2 = 0;
        }

        Vector3 cUp = new Vector3(center.x, center.y + h2, center.z);
        Vector3 cDown = new Vector3(center.x, center.y - h2, center.z);

        if (Clipping && IsSectionClipping) {
            if (IsClippingCube) {
                var planes = clippingBoxPlanes;
                int count = planes.Count;

                for (int i = 0; i < count; i++) {
                    var plane = planes[i];
                    var dotUp = Vector3.Dot(plane.normal, cUp) + plane.distance;
                    var dotDown = Vector3.Dot(plane.normal, cDown) + plane.distance;

                    if (dotUp > -r || dotDown > -r) {
                        nearest = new Vector3();
                        nearestObject = null;
                        return false;
                    }
                }
            }
            else {
                var plane = ClippingPlane;

                var dotUp = Vector3.Dot(plane.normal, cUp) + plane.distance;
                var dotDown = Vector3.Dot(plane.normal, cDown) + plane.distance;

                if (dotUp > -r || dotDown > -r) {
                    nearest = new Vector3();
                    nearestObject = null;
                    return false;
                }
            }
        }

        return nearestPointInTrianglesCollected(cUp, cDown, r, out nearest, out nearestObject);
    }

    public bool RaycastCollected(Ray ray, out RaycastHitObj hit, float distance)
    {
        if (Clipping && IsSectionClipping) {
            if (IsClippingCube) {
                var planes = clippingBoxPlanes;
                var rayOrigin = ray.origin;
                var rayEnd = ray.GetPoint(distance);

                Vector3 s, e;
                bool isClipped = false;

                int count = planes.Count;
                for (int i = 0; i < count; i++) {
                    var type = clippingSegmentPlane(rayOrigin, rayEnd, planes[i], out s, out e);

                    switch (type) {
                        case ClippingSegmentPlaneType.ALL_NEGATIVE:
                            hit = new RaycastHitObj();
                            return false;

                        case ClippingSegmentPlaneType.SEGMENT:
                            isClipped = true;
                            rayOrigin = s;
                            rayEnd = e;
                            break;
                    }
                }

                if (!isClipped) {
                    return raycastCollected(ray, out hit, distance);
                }

                var direction = rayEnd - rayOrigin;
                var dist = direction.magnitude;
                direction.Normalize();

                var r = new Ray(rayOrigin, direction);
                if (raycastCollected(r, out hit, dist)) {
                    hit.distance = (hit.point - ray.origin).magnitude;
                    return true;
                }
                return false;
            }
            else {
                var rayOrigin = ray.origin;
                var rayEnd = ray.GetPoint(distance);

                Vector3 s, e;
                var type = clippingSegmentPlane(rayOrigin, rayEnd, ClippingPlane, out s, out e);

                switch (type) {
                    case ClippingSegmentPlaneType.ALL_NEGATIVE:
                        hit = new RaycastHitObj();
                        return false;

                    case ClippingSegmentPlaneType.NO_CLIP:
                        return raycastCollected(ray, out hit, distance);

                    case ClippingSegmentPlaneType.SEGMENT:
                        var direction = e - s;
                        var dist = direction.magnitude;
                        direction.Normalize();

                        var r = new Ray(s, direction);
                        if (raycastCollected(r, out hit, dist)) {
                            hit.distance = (hit.point - ray.origin).magnitude;
                            return true;
                        }
                        return false;
                }
            }
        }

        return raycastCollected(ray, out hit, distance);
    }

    #endregion

    #region FileMap

    [NonSerialized]
    private FileMap fileMap;
    [NonSerialized]
    private object fileMap_monitor = new object();

    private vim.Storage _storage;

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_Collider_New")]
    private static extern IntPtr SceneBuilder_Collider_New(int verticesCount, IntPtr args);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_Collider_Delete")]
    private static extern void SceneBuilder_Collider_Delete(IntPtr obj);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_Collider_SetData")]
    private static extern void SceneBuilder_Collider_SetData(IntPtr obj, IntPtr data, UInt32 offset, int lenght);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_Collider_LoadData")]
    private static extern bool SceneBuilder_Collider_LoadData(IntPtr obj, IntPtr file, long offset, int lenght);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_Collider_UnLoadData")]
    private static extern void SceneBuilder_Collider_UnLoadData(IntPtr obj);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_Collider_Intersect")]
    private static extern float SceneBuilder_Collider_Intersect(IntPtr obj, IntPtr args);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_Collider_GetIntersectTriangle")]
    private static extern void SceneBuilder_Collider_GetIntersectTriangle(IntPtr obj, IntPtr args);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_Collider_Nearest")]
    private static extern bool SceneBuilder_Collider_Nearest(IntPtr obj, IntPtr args);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_Collider_GetMesh")]
    private static extern bool SceneBuilder_Collider_GetMesh(IntPtr obj, IntPtr args);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_CycleBuf_AllocLodBuf")]
    private static extern bool SceneBuilder_CycleBuf_AllocLodBuf(IntPtr args, IntPtr result);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_CycleBuf_FreeLodBuf")]
    private static extern void SceneBuilder_CycleBuf_FreeLodBuf(IntPtr result);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_CycleBuf_AllocTextureBuf")]
    private static extern bool SceneBuilder_CycleBuf_AllocTextureBuf(int size, IntPtr args);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_CycleBuf_FreeTextureBuf")]
    private static extern void SceneBuilder_CycleBuf_FreeTextureBuf(IntPtr args);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_CycleBuf_Reset")]
    private static extern void SceneBuilder_CycleBuf_Reset();

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_CycleBuf_Init")]
    private static extern void SceneBuilder_CycleBuf_Init(IntPtr args);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_FileMap_Map")]
    private static extern IntPtr SceneBuilder_FileMap_Map(IntPtr file, long offset, long lenght, ref UInt32 baseOffset);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_FileMap_UnMap")]
    private static extern void SceneBuilder_FileMap_UnMap();

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_LoadLod")]
    private static extern bool SceneBuilder_LoadLod(IntPtr file, long offset, int lenght, IntPtr args);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_LoadTexture")]
    private static extern bool SceneBuilder_LoadTexture(IntPtr file, long offset, int lenght, IntPtr args);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_RequestDXTTexture")]
    private static extern void SceneBuilder_RequestDXTTexture(int indx, IntPtr args);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_GetAnsferDXTTexture")]
    private static extern AnsferNativeTexture SceneBuilder_GetAnsferDXTTexture(ref int indx, ref IntPtr native, ref int errorCode);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_CancelDXTTextures")]
    private static extern void SceneBuilder_CancelDXTTextures();

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_DeleteTexture")]
    private static extern void SceneBuilder_DeleteTexture(IntPtr native);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_GetSupportedTextureFormat")]
    private static extern SupportedTextureFormat SceneBuilder_GetSupportedTextureFormat();

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_LoadBvhNodes")]
    private static extern bool SceneBuilder_LoadBvhNodes(IntPtr file, long offset, int lenght, IntPtr args);

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_PtrSize")]
    private static extern int SceneBuilder_PtrSize();

    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_GetTaskVM")]
    private static extern UInt64 SceneBuilder_GetTaskVM();


    //Create a map of the file in (virtual) memory and get a pointer to the beginning of the
    //memory region in basePtr.
    void FileMap_Begin()
    {
        fileMap.basePtr = IntPtr.Zero;
        int indx = -1;
        long size = 0;
        if (colliders.Count == 0)
            return;

        foreach (ColliderMem collider in colliders)
        {
            if (indx == -1)
                indx = (int)collider.def.storage.blob_index;
            else if (indx != collider.def.storage.blob_index)
                return;

            long end = collider.def.storage.offset + collider.def.storage.lenght;
            if (size < end)
                size = end;
        }
            
        
        bool isX64 = SceneBuilder_PtrSize() == 8;
        if (!isX64 && size > 314572800)  // 300 mb
            return;

        fileMap.blobSize = size;
        fileMap.blobPath = getBlobPath(indx);
        
        if (!storage.GetEntryFileInfo(fileMap.blobPath, out fileMap.fileName, out fileMap.blobOffset))
            return;
        
        try
        {
            fileMap.fileStream = File.Open(fileMap.fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }
        catch
        {
            return;
        }

        fileMap.isUsed = true;

        if (!FileMap_Map())
        {
            FileMap_End();
            return;
        }

        storage.AddUpdateEventHandler(updateEvent);
    }

    private void updateEvent(bool bBegin)
    {
        if (!fileMap.isUsed)
            return;

        if (bBegin)
        {
            // lock Map
            Monitor.Enter(fileMap_monitor);

            fileMap.isBusy = true;
            if (fileMap.basePtr != IntPtr.Zero)
            {
                SceneBuilder_FileMap_UnMap();
                fileMap.basePtr = IntPtr.Zero;
            }
        }
        else
        {
            fileMap.isBusy = false;

            FileMap_Map();

            Monitor.Exit(fileMap_monitor);
        }
    }

    private bool FileMap_Map()
    {
        if (!fileMap.isUsed)
            return false;

        // fileMap busy
        if (fileMap.isBusy)
            return false;

        if (fileMap.basePtr != IntPtr.Zero)
            return true;

        String fileName;
        long blobOffset;
        if (!storage.GetEntryFileInfo(fileMap.blobPath, out fileName, out blobOffset))
            return false;

        fileMap.blobOffset = blobOffset;
        IntPtr fileHandle = fileMap.fileStream.Handle;

        fileMap.basePtr = SceneBuilder_FileMap_Map(fileHandle, blobOffset, fileMap.blobSize, ref fileMap.baseOffset);
        if (fileMap.basePtr == IntPtr.Zero)
            return false;

        foreach (ColliderMem collider in colliders)
        {
            if (collider.bvhPtr != IntPtr.Zero)
                SceneBuilder_Collider_SetData(collider.bvhPtr, fileMap.basePtr, (uint)((long)fileMap.baseOffset + collider.def.storage.offset), (int)collider.def.storage.lenght);
        }

        return true;
    }

    void FileMap_End()
    {
        if (!fileMap.isUsed)
            return;

        SceneBuilder_FileMap_UnMap();
        fileMap.basePtr = IntPtr.Zero;

        try
        {
            fileMap.fileStream.Close();
        }
        catch
        {
        }

        fileMap.isUsed = false;
    }

    #endregion

    #region Timer

    public static int DeltaTicks(int cur, int prev)
    {
        cur &= int.MaxValue;
        prev &= int.MaxValue;
        if (cur >= prev)
            return cur - prev;

        return cur + (int.MaxValue - prev);
    }

    private void checkTimer()
    {
        System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
        stopwatch.Start();
        for (int i = 0; i < 100; i++)
        {
            long elapsed = stopwatch.ElapsedMilliseconds;
            if (elapsed < 0)
            {
                DebugConsole.Log("SceneBuilder: BAD BIOS {0}", new object[] { elapsed });
            }
            Thread.Sleep(1);
        }

        int startTick = Environment.TickCount;
        while (true)
        {
            int tick = Environment.TickCount;
            if (tick != startTick)
            {
                DebugConsole.Log("SceneBuilder: Environment.TickCount Min Interval: {0}[sec]", new object[] { (tick - startTick) * 0.001f });
                break;
            }
        }
    }

    #endregion

    #region CustomMemManager

    private static long startegy_min_app_mem = 0; // 0 min mem

    private static long _strategy_max_mem = 1887436800L; // 1.75 GB
    private static long _strategy_min_mem = 629145600L;  // 0.6 GB

    private static Int32 strategy_max_mem_buf = 1024 * 1024 * 20;
    private static Int32 strategy_red_zone_mem = 1024 * 1024 * 20;    // 20 mb fateal
    private static Int32 strategy_yellow_zone_mem = 1024 * 1024 * 30; // 30 mb warning

    private static bool strategy_inited = false;

    private bool strategyIsSortMemory = false;

    Strategy strategy_changes = new Strategy();
    Strategy strategy_thread_changes = new Strategy();

    object strategy_lock_mem = new object();
    long strategy_max_mem;
    long strategy_red_mem;
    long strategy_green_mem;
    long strategy_min_mem;

    long strategy_cur_mem = 0;
    long strategy_cur_mem_textures = 0;
    long strategy_cur_mem_lightmaps = 0;
    long strategy_cur_mem_meshes = 0;
    long strategy_cur_mem_colliders = 0;
    int strategy_cur_mem_buf = 0; // mem in fileMap
    long strategy_cur_check_mem = 0;
    long strategy_cur_mem_texture_cache = 0;
    long strategy_cur_mem_tiles_cache = 0;

    int strategy_cur_tick = 0;
    int strategy_changes_tick = 1;


    long strategy_avegare_mem;
    long startegy_max_app_mem;
    int strategy_check_app_mem_tick = 0;

    int strategy_check_app_update_counter = 0;
    int strategy_LowMemoryWarning_counter = 0;

    #endregion

    #region Thread

    private static SupportedTextureFormat _supportedTextureFormat = SupportedTextureFormat.UNKNOWN;
    private static HashMapExt thread_SceneBuilderGuard = new HashMapExt();
    private static bool _render = true;

    Thread thread;
    bool threadRun;
    List<ObjectBaseMem> priorityList;
    HashMapExt visibleMap;
    QuantizedBvh bvhObjects;
    QuantizedBvh bvhColliders;
    QuantizedBvh.NodeOverlapCallback threadBvhProcessFrustum;
    QuantizedBvh.NodeOverlapCallback threadBvhProcessColliderFrustum;
    int thread_tick;
    int thread_minTick;
    int thread_last_delta_tick;
    bool thread_cameraOrtho;
    Vector3 thread_camPos;
    float thread_maxDistance2;
    float thread_lodBias2;
    Plane[] threadFrustumPlanesClip;
    Plane[] threadFrustumPlanesClip1 = new Plane[7];
    Plane[] threadFrustumPlanesClip6 = new Plane[12];

    string sharedFileName;
    FileStream sharedFileStream;
    byte[] sharedLoadBuf;
    ObjectBaseMemComparer<ObjectBaseMem> objectBaseMemComparer = new ObjectBaseMemComparer<ObjectBaseMem>();
    ObjectMemComparer<ObjectMem> objectMemComparer = new ObjectMemComparer<ObjectMem>();

    #endregion

    #region fields

    private static SceneBuilder2 THIS;

    readonly string vimRootName = "VIM";
    SceneDef sceneDef;
    bool bMakeTextureReadOnly = false;
    List<TextureMem> textures = new List<TextureMem>();
    List<TextureMem> lightMaps = new List<TextureMem>();
    List<MaterialMem> materials = new List<MaterialMem>();
    List<MeshMem> meshes = new List<MeshMem>();
    List<ColliderMem> colliders = new List<ColliderMem>();
    List<ObjectMem> objectsList;
    vib.Project.ViewerSceneProps sceneProps = new vib.Project.ViewerSceneProps();
    Dictionary<Color, Material> highLightingMaterialsByColor = new Dictionary<Color, Material>();
    List<ObjectColliderMem> objectsColliderList;

    int materials_change_tick = 0;
    readonly object unloadCollidersMonitor = new object();
    bool checkCameraEnable = true;

    object envLock = new object();
    Vector3 envCameraLastPosition = new Vector3();
    Quaternion envCameraLastRotation = new Quaternion();
    bool envCameraTransformChanged;
    bool envCameraOrtho;
    Vector3 envCameraPos = new Vector3();
    Vector3 envFromSun = -Vector3.up;
    Plane[] makePlanes_frustum = new Plane[6];
    bool[] makePlanes_change = new bool[6];
    List<Plane> makePlanes_res = new List<Plane>();
    bool iglooIsActive;
    Plane[] envBoxPlanes;
    Plane[] envFrustumPlanes;
    Plane[] envFrustumPlanesClip;
    Plane[] envFrustumPlanesClip1 = new Plane[1];
    Plane[] envFrustumPlanesClip6 = new Plane[6];
    float envLodBias = 1.0f;
    float envNearClipPlane;
    float envFarClipPlane = 500;
    float envShadowClipPlane = 500;
    bool envCollisionsDetector;
    int envUpdateCounter;
    LinkedList<ObjectMem> preWorksList;
    LinkedList<ObjectMem> worksList;
    readonly Dictionary<ObjectColliderMem, BacklightObjectWrapper> backlightObjects = new Dictionary<ObjectColliderMem, BacklightObjectWrapper>();
    List<ObjectMem> renderList;
    object renderListBufLock = new object();
    List<ObjectMem> renderListBuf;
    bool renderListBufChanged;
    List<ObjectMem> renderListThread;
    bool renderListThreadUpdating;
    Transform _cameraTransform;

    string lightingType = string.Empty;
    Material skyBoxMaterial;

    bool lastEdgeEffect = false;
    MonoBehaviour edgeEffect = null;

    bool lastSSAO = false;
    bool lastLighting = false;

    #endregion

    #region Clipping

    bool _clipping = false;
    Plane _clippingPlane = new Plane();

    ClippingBox _clippingBox = new ClippingBox();
    List<Plane> _clippingBoxPlanes = new List<Plane>() { new Plane(), new Plane(), new Plane(), new Plane(), new Plane(), new Plane() };

    float clippingHighlightThickness = 0;

    #endregion

    #region Features

    bool _water = true;
    bool _culling = true;
    bool _aviMode = false;

    #endregion

    #region Screen shot

    ScreenShotState screenShotState = ScreenShotState.OFF;
    RenderTexture backupTexture;

    int screenShotIntervalStart = 0;
    int screenShotInterval = 0;

    int screenShotRequestObjects = 0;
    int screenShotRequestObjectsStep = 0;
    int screenShotRequestObjectsAll = 0;
    bool screenShotRequestFlag = false;

    #endregion

    #region Update Objects

    int updateObjects = 0;
    bool updateObjectsChanged = false;
    float updateObjectsSpeed = 0.0f;
    public float updateObjectsTime = 0.1f;
    bool updateIgnorePrevTick = false;
    int updateTickPrev = -1;
    float _upadteDeltaTime = 100.0f / 1000.0f;

    #endregion
}
