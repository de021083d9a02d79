/*
 * Runs the scene builder's per-frame work and the helper types it depends on. Update copies
 * camera, clipping and quality state into env* fields while holding envLock, so code that takes
 * the same lock sees one consistent set of values. It then releases unused textures and mesh
 * instances when a strategy change asks for it, works through queued ObjectMem items for up to
 * about 10 ms, and renders. ColliderMem wraps a native collider handle through its lifecycle:
 * PreCreate allocates it, Load fills it from the shared file and adds to the memory counters, and
 * RemoveUnUsed unloads it once its use count falls back to zero. CycleBuf passes buffer requests
 * to a native cyclic buffer, and HashMapExt is a chained hash table whose entries are also kept in
 * a linked list, newest first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using vim;
using aux;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using Vector4 = UnityEngine.Vector4;

#pragma warning disable IDE0082 // Convert typeof to 'nameof'

public sealed partial class SceneBuilder2
{
    public void Update()
    {
        Camera mcam = getMainCamera();
        // When the camera check is on, SteamVR is inactive and the main camera is disabled, the
        // whole frame is skipped. The flag makes the first resumed frame skip updateTimer as well.
        if (checkCameraEnable && !VRManager.SteamVRActive && !mcam.enabled)
        {
            updateIgnorePrevTick = true;
            return;
        }
        // Records whether the camera was disabled on entry. Inside the lock it is enabled only
        // while the snapshot is taken, and it is disabled again before the lock is released.
        var disableCameraForThread = !mcam.enabled;
        if (!updateIgnorePrevTick) updateTimer();
        updateIgnorePrevTick = false;

        // Streaming counts as in progress whenever the current memory buffer counter is positive.
        SceneStreamingInProgress = Strategy_cur_mem_buf > 0;

        // Nothing runs before worksList exists, including the camera snapshot below.
        if (worksList == null) return;
        // Start tick for the 10 ms work budget. It is taken before the lock, so time spent in the
        // snapshot counts against the budget.
        int ticks = Environment.TickCount;
        // LoadAll here means no partial release was requested. The real value is read from
        // strategy_changes under the lock, and strategy_changes is reset there, so each request is
        // acted on only once.
        Strategy reload = Strategy.LoadAll;
        lock (envLock)
        {
            if (disableCameraForThread)
                mcam.enabled = true;

            // A position change of 0.1 units or more, or any rotation change of 0.001 or more,
            // marks the camera as changed and resets the stored baseline. Smaller moves leave the
            // baseline in place, so slow movement adds up: at 0.05 units per frame, the second
            // frame is 0.1 from the baseline and counts as changed.
            if (Vector3.Distance(envCameraLastPosition, cameraTransform.position) < 0.1f)
            {
                if (Vector3.Distance(envCameraLastRotation.eulerAngles, cameraTransform.rotation.eulerAngles) < 0.001f)
                {
                    envCameraTransformChanged = false;
                }
                else
                {
                    envCameraTransformChanged = true;
                    envCameraLastPosition = cameraTransform.position;
                    envCameraLastRotation = cameraTransform.rotation;
                }
            }
            else
            {
                envCameraTransformChanged = true;
                envCameraLastPosition = cameraTransform.position;
                envCameraLastRotation = cameraTransform.rotation;
            }

            // The camera position is copied every frame, unlike the change-detection baseline
            // above.
            envCameraPos = cameraTransform.position;
            envLodBias = QualitySettings.lodBias;
            envCameraOrtho = getMainCamera().orthographic;
            envNearClipPlane = getMainCamera().nearClipPlane;
            envFarClipPlane = getMainCamera().farClipPlane;

            // Without sun shadows the shadow clip distance is 0; otherwise it is the quality
            // setting's shadow distance.
            if (Sun.shadows == LightShadows.None)
                envShadowClipPlane = 0;
            else
                envShadowClipPlane = QualitySettings.shadowDistance;

            envFrustumPlanes = GeometryUtility.CalculateFrustumPlanes(getMainCamera());
            // Extra clip planes apply only when both Clipping and IsSectionClipping are set. A
            // clipping box uses the six-plane array, a single plane uses the one-plane array, and
            // otherwise the field is null.
            if (Clipping && IsSectionClipping)
            {
                if (IsClippingCube)
                {
                    // Points at a reused array, so no array is allocated per frame; its contents
                    // are overwritten below.
                    envFrustumPlanesClip = envFrustumPlanesClip6;

                    for (int j = 0; j < 6; j++)
                    {
                        var p = clippingBoxPlanes[j];
                        p.normal.Normalize();
                        // Negating both the normal and the distance describes the same plane with
                        // the opposite side treated as positive. Plane is a struct, so
                        // clippingBoxPlanes keeps its original orientation.
                        p.normal = -p.normal;
                        p.distance = -p.distance;
                        envFrustumPlanesClip6[j] = p;
                    }
                }
                else
                {
                    envFrustumPlanesClip = envFrustumPlanesClip1;
                    var p = ClippingPlane;
                    p.normal.Normalize();
                    p.normal = -p.normal;
                    p.distance = -p.distance;
                    envFrustumPlanesClip1[0] = p;
                }
            }
            else
            {
                envFrustumPlanesClip = null;
            }

            envCollisionsDetector = FeaturesHlp.Instance.CollisionsDetector;
            iglooIsActive = ViewerIglooControllerBridge.Instance.iglooModeIsActive;
            // Builds box planes around the camera position, sized by the far clip distance.
            envBoxPlanes = GenerateBoxPlanesAroundPoint(envCameraPos, envFarClipPlane);

            if (disableCameraForThread)
                mcam.enabled = false;

            // Takes the pending strategy flags and resets them inside the same lock.
            reload = strategy_changes;
            strategy_changes = Strategy.LoadAll;
        }

        // Each flag releases resources only when the matching streaming strategy is currently
        // active.
        if (reload != Strategy.LoadAll)
        {
            // In some cases we don't need to reset all and renew visibility
            if ((reload & Strategy.StreamLightMaps) != 0 && strategyIsStreamLightMaps)
                foreach (TextureMem i in lightMaps) i.RemoveUnUsed();

            if ((reload & Strategy.StreamTextures) != 0 && strategyIsStreamTextures)
                foreach (TextureMem i in lightMaps) i.RemoveUnUsed();

            // Under frustum or area streaming, every instance of every mesh that has instances is
            // asked to release what is unused.
            if ((reload & (Strategy.StreamFrustum | Strategy.StreamArea)) != 0 &&
                (strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) != 0)
                {
                        
                foreach (MeshMem i in meshes)
                    if (i.instance != null)
                    {
                            var j = i.instance.Length;
                            for (int m = 0; m < j; ++m) i.instance[m].RemoveUnUsed();
                    }

            }
        }

        // Here non stop Updates
        while (true)
        {
            ObjectMem om;
            lock (worksList)
            {
                // Items are taken one at a time from the front of the queue, holding the list's
                // lock only long enough to detach one. This lets other threads keep adding items
                // while om.Update runs.
                if (worksList.Count > 0)
                {
                    om = worksList.First.Value;
                    worksList.RemoveFirst();
                }
                else
                    om = null;
            }
            if (om == null) break;

            //Request setLod and delay request setVisible particle system attach correct issues with billboards
            if (om.requestLod >= 0) {
                // Any item with a non-negative requestLod marks the object set as changed for this
                // frame.
                updateObjectsChanged = true;
            }

            om.Update(this);
            // At least one item is processed per frame. The loop stops once DeltaTicks reports
            // more than 10 ms since the tick taken at the start, and the remaining items wait for
            // later frames.
            if (DeltaTicks(Environment.TickCount, ticks) > 10) break; // No more than 10 ms, no blocking
        }
        // Rendering follows the camera state restored above, so a disabled camera renders only
        // under SteamVR.
        if (mcam.enabled || VRManager.SteamVRActive)
            renderUpdate();
        // Extra updates, like Dirty update, etc.
        envUpdateCounter++;
    }

    // unity detects first frame deltaTime wrongly
    // use manual time interval settings
    private void updateTimer()
    {
        // Masking with int.MaxValue keeps the tick count non-negative after Environment.TickCount
        // wraps to negative values.
        int curTime = Environment.TickCount & int.MaxValue;

        // A negative updateTickPrev marks the first call. That call only records the tick and uses
        // Unity's deltaTime.
        if (updateTickPrev < 0)
        {
            updateTickPrev = curTime;
            _upadteDeltaTime = Time.deltaTime;
            return;
        }

        int deltaTime = curTime - updateTickPrev;
        updateTickPrev = curTime;

        var td = Time.deltaTime;
        // When Unity reports more than 0.3 s, the measured tick interval is used instead. For
        // example, Unity reporting 0.5 with 16 ticks elapsed gives 0.016. If the masked count
        // wrapped, for example prev = MaxValue-5 and cur = 10, the delta becomes 10+5 = 15. A zero
        // delta becomes 1 ms, so the result is never zero.
        if (td > 0.3f)
        {
            if (deltaTime < 0) deltaTime = curTime + (int.MaxValue - updateTickPrev);
            if (deltaTime == 0) deltaTime = 1;
            _upadteDeltaTime = deltaTime * 0.001f;
        }
        else
            _upadteDeltaTime = td;
    }

    /// <summary>
    /// Returns the value updateTimer last computed; it does not measure time itself.
    /// </summary>
    public float updateDeltaTime()
    {
        return _upadteDeltaTime;
    }

    /// <summary>
    /// Write-only switch. Tone mapping also needs the ToneMapping setting, and antialiasing also
    /// needs the HDR setting. A missing camera or settings service makes the setter do nothing.
    /// </summary>
    private bool PostEffectsEnabled
    {
        set
        {
            Camera cam = UnityHelpers.Camera3d;
            if (cam == null || Singleton<SettingsService>.Instance == null)
                return;

            var toneMapping = cam.GetComponent<ToneMapping>();
            if (toneMapping != null) 
                toneMapping.enabled = value && Singleton<SettingsService>.Instance.CurrentSettings.ToneMapping;

            var antialias = cam.GetComponent<AntialiasingAsPostEffect>();
            if (antialias != null)
                antialias.enabled = value && Singleton<SettingsService>.Instance.CurrentSettings.HDR;
        }
    }

    public static void OnDebugGui()
    {
    }

    // Object records, that are used for bvh rebulit
    // ObjectMem.radius used for tracking changed objects
    private void bxz(ref QuantizedBvh.Node node, int subPart, int triangleIndex)
    {
        // subPart fills the bits above 16 and triangleIndex the low 16, so subPart 1 with triangle
        // 5 gives 65541. Indices outside objectsList are ignored.
        int idx = (subPart << 16) | triangleIndex;
        if (idx >= 0 && idx < objectsList.Count)
        {
            var mMax = bvhObjects.unQuantize(ref node.aabbMin);
            var mMin = bvhObjects.unQuantize(ref node.aabbMax);
            // The centre is the midpoint of the two unquantized corners, and the radius is half
            // the diagonal. For corners (0,0,0) and (2,2,1) this gives pos (1,1,0.5), radius 1.5
            // and radius2 2.25.
            var mPos = (mMin + mMax)*0.5f;
            var mRad = (mMax - mMin).magnitude * 0.5f;
            var objm = objectsList[idx];
            objm.radius = mRad;
            objm.radius2 = mRad * mRad;
            objm.pos = mPos;
        }
    }

    private void bya(ref QuantizedBvh.Node node, int subPart, int triangleIndex)
    {
        // Same packing and bounds check as bxz, but it reads bvhColliders and writes into
        // objectsColliderList.
        int idx = (subPart << 16) | triangleIndex;
        if (idx >= 0 && idx < objectsColliderList.Count)
        {
            var mMax = bvhColliders.unQuantize(ref node.aabbMin);
            var mMin = bvhColliders.unQuantize(ref node.aabbMax);
            // Same centre and half-diagonal calculation as bxz, applied to the collider tree.
            var mPos = (mMin + mMax) * 0.5f;
            var mRad = (mMax - mMin).magnitude * 0.5f;
            var objm = objectsColliderList[idx];
            objm.radius = mRad;
            objm.radius2 = mRad * mRad;
            objm.pos = mPos;
        }
    }

    public partial class ColliderMem
    {
        public vim.ColliderDef def;
        [NonSerialized] public IntPtr bvhPtr = IntPtr.Zero;
        /// <summary>
        /// -1 means the counter has not been initialized yet. InitUseCounter moves it to 0 and
        /// raises popularity only on that first call.
        /// </summary>
        public int useCounter = -1;
        public int popularity;
        /// <summary>
        /// Stores the strategy tick in which memUsage was last counted by MemCheck.
        /// </summary>
        public int strategy_tick;
        public bool loaded;
        public bool error;
        public int memUsage;
        public ColliderMem(vim.ColliderDef def)
        {
            this.def = def;
        }

        /// <summary>
        /// Static scratch floats shared by all colliders and pinned once on first use. Intersect
        /// writes the ray into slots 0-5 and reads the normal from 6-8 and the backface flag from
        /// 9. GetIntersectTriangle reads vertices from 0-8. Calls from different threads must
        /// therefore not overlap.
        /// </summary>
        private static float[] _intersectArgsP = new float[13];
        private static bool _intersectHandleInited;
        private static Collider_IntersectNearest_Args _intersectArgs;
        private static System.Runtime.InteropServices.GCHandle _intersectHandle;

        public void delete()
        {
            if (bvhPtr != IntPtr.Zero)
            {
                // The pointer is cleared after the native delete, so a second delete call does
                // nothing.
                SceneBuilder_Collider_Delete(bvhPtr);
                bvhPtr = IntPtr.Zero;
            }
        }

        public void InitUseCounter()
        {
            if (useCounter == -1)
            {
                useCounter = 0; popularity++;
            }
        }

        public void UnUse(SceneBuilder2 SB)
        {
            // The count drops on every call, but an immediate release is attempted only under
            // frustum or area streaming.
            useCounter--;

            if ((SB.strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) != 0)
                RemoveUnUsed (SB);
        }

        public void Use() { useCounter++; }

        public void RemoveUnUsed(SceneBuilder2 SB)
        {
            // Unloads only when the count is exactly zero and the data is loaded and not in error.
            // The memory counters are reduced under strategy_lock_mem, nested inside
            // unloadCollidersMonitor.
            if (useCounter == 0 && !error && Loaded())
            {
                lock (SB.unloadCollidersMonitor)
                {
                    SceneBuilder_Collider_UnLoadData(bvhPtr);
                    // mem
                    lock (SB.strategy_lock_mem)
                    {
                        SB.strategy_cur_mem_colliders -= memUsage;
                        SB.strategy_cur_mem -= memUsage;
                    }
                    loaded = false;
                }
            }
        }

        public void MemCheck(SceneBuilder2 SB)
        {
            // Adds memUsage at most once per strategy tick: the first call in a tick counts it,
            // and later calls in the same tick do nothing.
            if (strategy_tick != SB.strategy_cur_tick)
            {
                strategy_tick = SB.strategy_cur_tick;
                SB.strategy_cur_check_mem += memUsage;
            }
        }

        public bool PreCreate() // Required to disable collider on preload stage
        {
            // A collider with more than 65000 vertices is marked as an error. Load and
            // LoadAndCreate then skip it from then on, and no native handle is created.
            if (def.verticesCount > 65000)
            {
                Debug.LogWarning("Big collider mesh object found, vertices: " + def.verticesCount);
                error = true;
                return false;
            }
            memUsage = (int)def.storage.lenght; // Estimate only. More then need

            Collider_New_Args argC;
            argC = new Collider_New_Args();
            // The per-surface index counts are passed to the native constructor through a handle
            // that is pinned only for that call.
            argC.NIndexes = new int[def.surfaces.Count];
            for (int i = 0; i < def.surfaces.Count; i++) argC.NIndexes[i] = def.surfaces[i].indicesCount;

            System.Runtime.InteropServices.GCHandle hC = System.Runtime.InteropServices.GCHandle.Alloc(argC, System.Runtime.InteropServices.GCHandleType.Pinned);
            bvhPtr = SceneBuilder_Collider_New(def.verticesCount, hC.AddrOfPinnedObject());
            hC.Free();
            return true;
        }

        public bool Loaded() { return loaded; }

        public void Load(SceneBuilder2 SB)
        {
            // Does nothing once the collider is loaded or in error, so repeated calls do not add
            // memUsage twice.
            if (Loaded() || error) return;
            try
            {
                lock (SB.storage.UpdateMonitor)
                {
                    // When fileMap.isUsed is set, the file read is skipped, but the collider is
                    // still counted and marked loaded below.
                    if (!SB.fileMap.isUsed)
                    {
                        string path;
                        long baseOffset;
                        // getSharedFile turns the blob index into a path and a base offset. The
                        // collider bytes start at that base plus the definition's own offset.
                        if (SB.getSharedFile(SB, def.storage.blob_index, -1, out path, out baseOffset))
                        {
                            if (!SceneBuilder_Collider_LoadData(bvhPtr,
                                SB.sharedFileStream.Handle,
                                baseOffset + def.storage.offset, (int)def.storage.lenght))
                                throw new Exception(String.Format("Error reading collider from file {0}", path));
                        }
                        else
                            throw new Exception(String.Format("Error reading collider from blob {0}", def.storage.blob_index));
                    }
                }
            }
            catch (Exception e)
            {
                // The failure is logged through the Unity dispatcher and the collider is marked as
                // an error, so later Load calls return at once.
                UnityDispatcher.BeginInvoke(() => DebugConsole.LogError("SceneBuilder thread: {0}", e.ToString()));
                error = true; return;
            }
            finally
            {
            }
            // Memory is added only after a successful load, matching the subtraction in
            // RemoveUnUsed.
            lock (SB.strategy_lock_mem)
            {
                SB.strategy_cur_mem_colliders += memUsage;
                SB.strategy_cur_mem += memUsage;
            }
            loaded = true;
        }

        /// <summary>
        /// Returns the native hit distance. Only a positive distance fills in normal and backface;
        /// otherwise the ref arguments are left unchanged.
        /// </summary>
        public float Intersect(Vector3 raySource, Vector3 rayTarget, ref Vector3 normal, ref bool backface)
        {
            _intersectArgsP[0] = raySource.x;
            _intersectArgsP[1] = raySource.y;
            _intersectArgsP[2] = raySource.z;
            _intersectArgsP[3] = rayTarget.x;
            _intersectArgsP[4] = rayTarget.y;
            _intersectArgsP[5] = rayTarget.z;
            // Pins the shared argument block the first time it is used; it stays pinned for later
            // calls.
            if (!_intersectHandleInited)
            {
                _intersectArgs.floats = _intersectArgsP;
                _intersectHandle = System.Runtime.InteropServices.GCHandle.Alloc(_intersectArgs, System.Runtime.InteropServices.GCHandleType.Pinned);
                _intersectHandleInited = true;
            }
            float dist = SceneBuilder_Collider_Intersect(bvhPtr, _intersectHandle.AddrOfPinnedObject());
            
            if (dist > 0)
            {
                normal.x = _intersectArgsP[6];
                normal.y = _intersectArgsP[7];
                normal.z = _intersectArgsP[8];
                backface = _intersectArgsP[9] > 0;
            }

            return dist;
        }

        public void GetIntersectTriangle (ref Vector3 vert0, ref Vector3 vert1, ref Vector3 vert2)
        {
            if (!_intersectHandleInited)
            {
                _intersectArgs.floats = _intersectArgsP;
                _intersectHandle = System.Runtime.InteropServices.GCHandle.Alloc(_intersectArgs, System.Runtime.InteropServices.GCHandleType.Pinned);
                _intersectHandleInited = true;
            }
            // The native call writes three vertices into the shared floats, overwriting the ray
            // stored there by Intersect.
            SceneBuilder_Collider_GetIntersectTriangle(bvhPtr, _intersectHandle.AddrOfPinnedObject());

            vert0.x = _intersectArgsP[0];
            vert0.y = _intersectArgsP[1];
            vert0.z = _intersectArgsP[2];
            vert1.x = _intersectArgsP[3];
            vert1.y = _intersectArgsP[4];
            vert1.z = _intersectArgsP[5];
            vert2.x = _intersectArgsP[6];
            vert2.y = _intersectArgsP[7];
            vert2.z = _intersectArgsP[8];
        }

        public Mesh CreateMesh()
        {
            // Returns null when no native handle exists, for example after delete or when
            // PreCreate refused the collider.
            if (bvhPtr == IntPtr.Zero) return null;

            var aVert = new Vector3[def.verticesCount];

            int indexes = 0;
            // All surfaces go into one index array and one submesh. Surfaces with 3 and 6 indices
            // give a 9-entry submesh 0.
            for (int i = 0; i < def.surfaces.Count; i++) indexes += def.surfaces[i].indicesCount;
            var aIndexes = new int[indexes];

            Collider_GetMesh_Args arg = new Collider_GetMesh_Args() { surface = aIndexes, vertices = aVert };
            System.Runtime.InteropServices.GCHandle h = System.Runtime.InteropServices.GCHandle.Alloc(arg, System.Runtime.InteropServices.GCHandleType.Pinned);
            bool ok = SceneBuilder_Collider_GetMesh(bvhPtr, h.AddrOfPinnedObject());
            h.Free();
            if (ok)
            {
                Mesh m = new Mesh();
                m.vertices = aVert;
                m.subMeshCount = 1;
                m.SetTriangles(aIndexes, 0);
                // Passing true makes the mesh non-readable after upload, so its vertex data cannot
                // be read back on the CPU.
                m.UploadMeshData(true);
                return m;
            }
            return null;
        }
        public bool GetMeshTriangles (out Vector3[] vertices, out int[] indexes)
        {
            // Same fill as CreateMesh without building a Mesh. The arrays are allocated even when
            // the native call fails and false is returned.
            vertices = new Vector3[def.verticesCount];
            int indLen = 0;
            for (int i = 0; i < def.surfaces.Count; i++) indLen += def.surfaces[i].indicesCount;
            indexes = new int[indLen];

            Collider_GetMesh_Args arg = new Collider_GetMesh_Args() { surface = indexes, vertices = vertices };
            System.Runtime.InteropServices.GCHandle h = System.Runtime.InteropServices.GCHandle.Alloc(arg, System.Runtime.InteropServices.GCHandleType.Pinned);
            bool ok = SceneBuilder_Collider_GetMesh(bvhPtr, h.AddrOfPinnedObject());
            h.Free();
            return ok;
        }
        // For update thread only
        public void LoadAndCreate()
        {
            if (Loaded() || error) return;
            if (!PreCreate()) return;
            // Runs the same steps as preload followed by Load, using the static THIS instance.
            Load(SceneBuilder2.THIS);
        }
    }

    private class CycleBuf
    {
        /// <summary>
        /// All state is static and shared. Every allocation and free is a no-op or returns false
        /// until Init creates the buffer, and again after Clear.
        /// </summary>
        private static object loc = new object();
        private static System.Runtime.InteropServices.GCHandle hbuffer;

        private static byte[] buffer = null;
        private static System.Runtime.InteropServices.GCHandle hbyteArray;
        private static byte[] byteArray = new byte[0];
        private static System.Runtime.InteropServices.GCHandle hvector2Array;
        private static Vector2[] vector2Array = new Vector2[0];
        private static System.Runtime.InteropServices.GCHandle hvector3Array;
        private static Vector3[] vector3Array = new Vector3[0];
        private static System.Runtime.InteropServices.GCHandle hvector4Array;
        private static Vector4[] vector4Array = new Vector4[0];
        private static System.Runtime.InteropServices.GCHandle hcolor32Array;
        private static Color32[] color32Array = new Color32[0];
        private static System.Runtime.InteropServices.GCHandle hintArray;
        private static int[] intArray = new int[0];
        private static System.Runtime.InteropServices.GCHandle hint2Array;
        private static int[][] int2Array = new int[0][];

        /// <summary>
        /// Sends the vertex count, exist flags and per-surface index counts to the native
        /// allocator. On success it copies the returned arrays into lodBuf; on failure lodBuf is
        /// left untouched.
        /// </summary>
        public static bool AllocLodBuf (MeshMem.LodBuf lodBuf, LodDef def)
        {
            if (buffer == null) return false;
            lock (loc)
            {
                CycleBuf_AllocLodArgs argA = new CycleBuf_AllocLodArgs();
                argA.verticesCount = def.verticesCount;
                argA.exist = def.exist;
                argA.surfaces = new int[def.surfaces.Count];
                for (int i = 0; i < argA.surfaces.Length; i++) argA.surfaces[i] = def.surfaces[i].indicesCount;

                LoadLodArgs argR;
                argR = new LoadLodArgs();
                System.Runtime.InteropServices.GCHandle hA = System.Runtime.InteropServices.GCHandle.Alloc(argA, System.Runtime.InteropServices.GCHandleType.Pinned);
                System.Runtime.InteropServices.GCHandle hR = System.Runtime.InteropServices.GCHandle.Alloc(argR, System.Runtime.InteropServices.GCHandleType.Pinned);
                bool ok = SceneBuilder_CycleBuf_AllocLodBuf(hA.AddrOfPinnedObject(), hR.AddrOfPinnedObject());

                if (ok)
                {
                    // The results are read from the handle's target, the object the native side
                    // wrote into, before the handle is freed.
                    argR = (LoadLodArgs)hR.Target;
                    lodBuf.vertices = argR.vertices;
                    lodBuf.colors = argR.colors;
                    lodBuf.uvs1 = argR.uvs1;
                    lodBuf.uvs2 = argR.uvs2;
                    lodBuf.normals = argR.normals;
                    lodBuf.tangents = argR.tangents;
                    lodBuf.lights = argR.lights;
                    lodBuf.surfaces = argR.surfaces;
                }
                hR.Free(); hA.Free();
                return ok;
            }
        }

        public static void FreeLodBuf (MeshMem.LodBuf lodBuf)
        {
            if (buffer == null) return;
            lock (loc)
            {
                LoadLodArgs argR;
                argR = new LoadLodArgs();
                argR.vertices = lodBuf.vertices;
                argR.colors = lodBuf.colors;
                argR.uvs1 = lodBuf.uvs1;
                argR.uvs2 = lodBuf.uvs2;
                argR.normals = lodBuf.normals;
                argR.tangents = lodBuf.tangents;
                argR.lights = lodBuf.lights;
                argR.surfaces = lodBuf.surfaces;

                // lodBuf drops its references before the native free, so it no longer points into
                // freed space.
                lodBuf.vertices = null; lodBuf.colors = null;
                lodBuf.uvs1 = null; lodBuf.uvs2 = null;
                lodBuf.normals = null; lodBuf.tangents = null;
                lodBuf.lights = null; lodBuf.surfaces = null;

                System.Runtime.InteropServices.GCHandle hR = System.Runtime.InteropServices.GCHandle.Alloc(argR, System.Runtime.InteropServices.GCHandleType.Pinned);
                SceneBuilder_CycleBuf_FreeLodBuf(hR.AddrOfPinnedObject());
                hR.Free();
            }
        }

        /// <summary>
        /// Requests a texture region of size bytes. On success it stores it in textureMem.buffer.
        /// </summary>
        public static bool AllocTextureBuf(TextureMem textureMem, int size)
        {
            if (buffer == null) return false;
            lock (loc)
            {
                LoadTextureArgs argR;
                argR = new LoadTextureArgs();

                System.Runtime.InteropServices.GCHandle hR = System.Runtime.InteropServices.GCHandle.Alloc(argR, System.Runtime.InteropServices.GCHandleType.Pinned);
                bool ok = SceneBuilder_CycleBuf_AllocTextureBuf(size, hR.AddrOfPinnedObject());

                if (ok)
                {
                    argR = (LoadTextureArgs)hR.Target;
                    textureMem.buffer = argR.buf;
                }
                hR.Free();
                return ok;
            }
        }
        public static void FreeTextureBuf(TextureMem textureMem)
        {
            if (buffer == null) return;
            lock (loc)
            {
                LoadTextureArgs argR;
                argR = new LoadTextureArgs();
                argR.buf = textureMem.buffer;

                // Clears the texture's reference before handing the region back to the native
                // side.
                textureMem.buffer = null;

                System.Runtime.InteropServices.GCHandle hR = System.Runtime.InteropServices.GCHandle.Alloc(argR, System.Runtime.InteropServices.GCHandleType.Pinned);
                SceneBuilder_CycleBuf_FreeTextureBuf(hR.AddrOfPinnedObject());
                hR.Free();
            }
        }

        public static void Reset()
        {
            // Unlike the other calls, this one takes no lock and does not check whether the buffer
            // exists.
            SceneBuilder_CycleBuf_Reset();
        }

        public static void Init(int bufSize)
        {
            // The managed buffer and the static empty typed arrays are handed to the native side
            // together through one pinned argument block.
            buffer = new byte[bufSize];
            CycleBuf_InitArgs arg = new CycleBuf_InitArgs();

            arg.buffer = buffer;
            arg.byteArray = byteArray;
            arg.vector2Array = vector2Array;
            arg.vector3Array = vector3Array;
            arg.vector4Array = vector4Array;
            arg.color32Array = color32Array;
            arg.intArray = intArray;
            arg.int2Array = int2Array;

            System.Runtime.InteropServices.GCHandle hR = System.Runtime.InteropServices.GCHandle.Alloc(arg, System.Runtime.InteropServices.GCHandleType.Pinned);
            SceneBuilder_CycleBuf_Init(hR.AddrOfPinnedObject());
            hR.Free();
        }

        public static void Clear()
        {
            // Setting the buffer to null under the lock makes every later Alloc and Free call
            // return early.
            lock (loc)
            {
                buffer = null;
            }
        }
    }

    internal partial class HashMapExt : ICloneable
    {
        /// <summary>
        /// The bucket array is chained through Entry.next. threshold is capacity times the load
        /// factor, and modCount changes on every structural change.
        /// </summary>
        private SceneBuilder2.HashMapExt.Entry[] table;
        private int count;
        private int threshold;
        private float _loadFactor;
        private int modCount;

        /// <summary>
        /// head and tail are sentinels of a doubly linked list through lPrev and lNext.
        /// nextEntryLock holds the modCount recorded when a checked iteration started.
        /// </summary>
        private SceneBuilder2.HashMapExt.Entry head;
        private SceneBuilder2.HashMapExt.Entry tail;
        private int nextEntryLock;
        private SceneBuilder2.HashMapExt.Entry freeEntryList;

        public HashMapExt(int initialCapacity, float loadFactor)
        {
            if (initialCapacity < 0)
                throw new ArgumentException("Illegal Initial Capacity: " + initialCapacity);
            if (loadFactor <= 0)
                throw new ArgumentException("Illegal Load factor: " + loadFactor);

            // A requested capacity of 0 is raised to 1. The default of 101 with a 0.75 load factor
            // gives a threshold of 75.
            if (initialCapacity == 0)
                initialCapacity = 1;
            this._loadFactor = loadFactor;
            this.table = new SceneBuilder2.HashMapExt.Entry[initialCapacity];
            this.threshold = (int)((float)initialCapacity * loadFactor);

            // The head sentinel gets a new value from the static _entryHash counter on every
            // construction.
            head = allocEntry(HashMapExt._entryHash++, null, null, null);
            tail = allocEntry(0, null, null, null);
            head.lNext = tail;
            tail.lPrev = head;
        }

        public HashMapExt(int initialCapacity)
            : this(initialCapacity, 0.75f)
        {
        }

        public HashMapExt()
            : this(101, 0.75f)
        {
        }

        /// <summary>
        /// Capacity is twice the source count but at least 11, so 3 entries give 11 and 20 give 40.
        /// </summary>
        public HashMapExt(IDictionary t)
            : this(Math.Max(2 * t.Count, 11), 0.75f)
        {
            putAll(t);
        }

        private static int _entryHash = 0;

        public int size()
        {
            return this.count;
        }

        public bool isEmpty()
        {
            return this.count == 0;
        }

        /// <summary>
        /// The hash comes from the head sentinel, and Equals is reference identity, so two maps
        /// with the same contents are not equal.
        /// </summary>
        public override int GetHashCode()
        {
            return head.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return this == obj;
        }

        /// <summary>
        /// Passing null starts an iteration and records modCount. Each later call throws if the map
        /// changed in between. Entries come newest first, so putting A then B yields B, then A.
        /// </summary>
        public SceneBuilder2.HashMapExt.IEntry nextEntry(SceneBuilder2.HashMapExt.IEntry entry)
        {
            if (this.count == 0)
                return null;
            SceneBuilder2.HashMapExt.Entry _entry = (Entry)entry;
            if (_entry == null)
            {
                nextEntryLock = modCount;
                _entry = head.lNext;
            }
            else
            {
                if (modCount != nextEntryLock)
                {
                    throw new Exception(); //can't happen - indication of unsync
                }
                _entry = _entry.lNext;
            }

            if (_entry == tail)
                return null;

            return _entry;
        }

        /// <summary>
        /// Same walk as nextEntry but without the modification check.
        /// </summary>
        public SceneBuilder2.HashMapExt.IEntry nextEntryNoCheck(SceneBuilder2.HashMapExt.IEntry entry)
        {
            if (this.count == 0)
                return null;
            SceneBuilder2.HashMapExt.Entry _entry = (Entry)entry;
            if (_entry == null)
            {
                _entry = head.lNext;
            }
            else
            {
                _entry = _entry.lNext;
            }

            if (_entry == tail)
                return null;

            return _entry;
        }

        /// <summary>
        /// Returns the entry just before tail, which is the oldest inserted entry still in the
        /// list.
        /// </summary>
        public SceneBuilder2.HashMapExt.IEntry getOldEntry()
        {
            if (this.count == 0)
                return null;

            return tail.lPrev;
        }

        public SceneBuilder2.HashMapExt.IEntry getEntry(object key)
        {
            if (key != null)
            {
                SceneBuilder2.HashMapExt.Entry[] tab = this.table;
                int hash = key.GetHashCode();
                // The sign bit is masked off before the modulo, so negative hashes still give a
                // valid index: hash -7 becomes 2147483641, which maps to bucket 27 of 101.
                int index = (hash & int.MaxValue) % tab.Length;
                for (SceneBuilder2.HashMapExt.Entry e = tab[index]; e != null; e = e.next)
                {
                    if (e.hash == hash && key.Equals((object)e.key))
                    {
                        return e;
                    }
                }
            }
            else
            {
                // A null key is not hashed; it is found by a linear walk of the linked list.
                for (SceneBuilder2.HashMapExt.Entry e = head.lNext; e != tail; e = e.lNext)
                {
                    if (e.key == null)
                    {
                        return e;
                    }
                }
            }
            return null;
        }

        public bool containsValue(object value)
        {
            SceneBuilder2.HashMapExt.Entry _entry = head.lNext;

            // The buckets are not used here; every entry in the list is checked, so the cost grows
            // with the number of entries.
            if (value == null)
            {
                for (; _entry != tail; _entry = _entry.lNext)
                    if (_entry.value == null)
                        return true;
            }
            else
            {
                for (; _entry != tail; _entry = _entry.lNext)
                    if (value.Equals((object)_entry.value))
                        return true;
            }

            return false;
        }

        public bool containsKey(object key)
        {
            if (key != null)
            {
                SceneBuilder2.HashMapExt.Entry[] tab = this.table;
                int hash = key.GetHashCode();
                int index = (hash & int.MaxValue) % tab.Length;

                for (SceneBuilder2.HashMapExt.Entry e = tab[index]; e != null; e = e.next)
                    if (e.hash == hash && key.Equals((object)e.key))
                        return true;
            }
            else
            {
                for (SceneBuilder2.HashMapExt.Entry e = head.lNext; e != tail; e = e.lNext)
                    if (e.key == null)
                        return true;
            }
            return false;
        }

        public object get(object key)
        {
            if (key != null)
            {
                SceneBuilder2.HashMapExt.Entry[] tab = this.table;
                int hash = key.GetHashCode();
                int index = (hash & int.MaxValue) % tab.Length;
                for (SceneBuilder2.HashMapExt.Entry e = tab[index]; e != null; e = e.next)
                {
                    if (e.hash == hash && key.Equals(e.key))
                    {
                        return e.value;
                    }
                }
            }
            else
            {
                for (SceneBuilder2.HashMapExt.Entry e = head.lNext; e != tail; e = e.lNext)
                {
                    if (e.key == null)
                    {
                        return e.value;
                    }
                }
            }
            return null;
        }

        private void rehash()
        {
            int oldCapacity = this.table.Length;

            // Capacity grows to 2n+1: 101 becomes 203, with a new threshold of 152. Bumping
            // modCount makes any checked iteration in progress fail.
            int newCapacity = oldCapacity * 2 + 1;
            SceneBuilder2.HashMapExt.Entry[] newTable = new SceneBuilder2.HashMapExt.Entry[newCapacity];

            this.modCount++;
            this.threshold = (int)((float)newCapacity * this._loadFactor);
            this.table = newTable;

            // Entries are re-chained by walking the linked list, so the list order, and with it
            // iteration order, is unchanged.
            for (SceneBuilder2.HashMapExt.Entry old = head.lNext; old != tail; old = old.lNext)
            {
                int index = (old.hash & int.MaxValue) % newCapacity;
                old.next = newTable[index];
                newTable[index] = old;
            }
        }

        public object put(object key, object value)
        {
            SceneBuilder2.HashMapExt.Entry[] tab = table;
            int hash = 0;
            int index = 0;

            // Makes sure the key is not already in the hashtable.
            if (key != null)
            {
                hash = key.GetHashCode();
                index = (hash & 0x7FFFFFFF) % tab.Length;
                for (SceneBuilder2.HashMapExt.Entry e = tab[index]; e != null; e = e.next)
                {
                    // An existing key only gets its value replaced and the old value returned.
                    // modCount and count are unchanged.
                    if ((e.hash == hash) && key.Equals(e.key))
                    {
                        object old = e.value;
                        e.value = value;
                        return old;
                    }
                }
            }
            else
            {
                for (SceneBuilder2.HashMapExt.Entry e = head.lNext; e != tail; e = e.lNext)
                {
                    if (e.key == null)
                    {
                        object old = e.value;
                        e.value = value;
                        return old;
                    }
                }
            }

            // A new key counts as a structural change. The map rehashes once count reaches
            // threshold, before the insert, and the bucket index is recomputed for the new size.
            modCount++;
            if (count >= threshold)
            {
                // Rehash the table if the threshold is exceeded
                rehash();
                tab = table;
                index = (hash & 0x7FFFFFFF) % tab.Length;
            }

            // Creates the new entry. Ensure to set lPrev and lNext
            SceneBuilder2.HashMapExt.Entry newEntry = allocEntry(hash, key, value, tab[index]);
            // The new entry is placed right after head, which is why iteration runs newest first
            // and getOldEntry returns the oldest.
            newEntry.lPrev = head;
            newEntry.lNext = head.lNext;
            newEntry.lNext.lPrev = newEntry;
            head.lNext = newEntry;
            tab[index] = newEntry;
            count++;
            return null;
        }

        public object remove(object key)
        {
            SceneBuilder2.HashMapExt.Entry[] tab = this.table;

            if (key != null)
            {
                // Unlinks the entry from its bucket chain, decrements count and passes it to
                // freeEntry, returning the old value or null if the key was not found.
                int hash = key.GetHashCode();
                int index = (hash & int.MaxValue) % tab.Length;
                SceneBuilder2.HashMapExt.Entry e = tab[index];
                for (SceneBuilder2.HashMapExt.Entry prev = null; e != null; e = e.next)
                {
                    if (e.hash == hash && key.Equals(e.key))
                    {
                        modCount++;
                        if (prev != null)
                            prev.next = e.next;
                        else
                            tab[index] = e.next;
                        count--;
                        object oldValue = e.value;
                        freeEntry(e);
                        return oldValue;
                    }
                    prev = e;
                }
                return null;
            }
            else
            {
                // A null key is searched for in bucket 0, because put leaves hash and index at 0
                // for null keys.
                SceneBuilder2.HashMapExt.Entry e = tab[0];
                for (SceneBuilder2.HashMapExt.Entry prev = null; e != null; e = e.next)
                {
                    if (e.key == null)
                    {
                        modCount++;
                        if (prev != null)
                            prev.next = e.next;
                        else
                            tab[0] = e.next;
                        count--;
                        object oldValue = e.value;
                        freeEntry(e);
                        return oldValue;
                    }
                    prev = e;
                }
                return null;
            }
        }

        public void putAll(IDictionary t)
        {
            System.Collections.IEnumerator it = t.GetEnumerator();
            while (it.MoveNext())
            {
                // Each enumerated item is cast to DictionaryEntry, so the source must enumerate
                // entries of that type.
                System.Collections.DictionaryEntry e = (System.Collections.DictionaryEntry)it.Current;
                put(e.Key, e.Value);
            }
        }

        public void putAll(SceneBuilder2.HashMapExt t)
        {
            // Uses the checked iteration of t. Because put inserts at the front, copying B, A
            // (newest first) into an empty map leaves A first.
            for (SceneBuilder2.HashMapExt.IEntry entry = t.nextEntry(null); entry != null; entry = t.nextEntry(entry))
                put(entry.getKey(), entry.getValue());
        }

        public void clear()
        {
            // An empty map returns early without changing modCount.
            if (count == 0)
                return;
            this.modCount++;
            // Each entry's successor is read before the entry is freed, because freeEntry receives
            // it.
            SceneBuilder2.HashMapExt.Entry ee = head.lNext;
            while (ee != tail)
            {
                SceneBuilder2.HashMapExt.Entry next = ee;
                ee = next.lNext;
                freeEntry(next);
            }

            SceneBuilder2.HashMapExt.Entry[] tab = this.table;
            // After the entries are freed, every bucket is cleared and the count reset, so later
            // lookups find nothing.
            for (int index = tab.Length; --index >= 0; )
                tab[index] = null;
            count = 0;
        }
    }
}
