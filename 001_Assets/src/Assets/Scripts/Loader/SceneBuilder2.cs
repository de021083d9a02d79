using System;
using System.Collections;
using System.Collections.Generic;
using Mono.Xml;
using JsonFx.Json;
using UnityEngine;
using ICSharpCode.SharpZipLib.GZip;
using System.Linq;
using AssemblyCSharp;
using amazon.lib;

using aux;
using vim;
using Vector3 = UnityEngine.Vector3;
using Vector4 = UnityEngine.Vector4;





public sealed partial class SceneBuilder2 {
    /// <summary>
    /// Drives the local scene load as an iterator that yields progress fractions from 0.1 to 1.0,
    /// so the caller must enumerate it to the end before IsSceneLoaded becomes true. The steps run
    /// in a fixed order: memory tables, the root Scene2 object, the environment, one ObjectMem per
    /// ObjectDef, one ObjectColliderMem per collider def, the file map and render lists, then the
    /// strategy and worker thread. Only after the thread is started is sceneDef cleared. A final
    /// two-second wait keeps checkCameraEnable off before the camera start position is corrected.
    /// </summary>
    public IEnumerable<float> PreLoadLocal(vib.Project project) {
        yield return 0.1f;
        createMemTables();
        // The root GameObject carries a Scene2 component and is published through Scene.vimRoot;
        // later code such as fixCameraStartPos and renderUpdate reads it from there.
        GameObject objScene = new GameObject(vimRootName, typeof(Scene2));
        Scene.vimRoot = objScene.GetComponent<Scene2>();
        Scene.vimRoot.sceneName = vimRootName;

        applyEnvironment(project);

        bMakeTextureReadOnly = true;
        yield return 0.2f;

        // The list is sized to the definition count, so objectsList ends with exactly one
        // ObjectMem per entry of sceneDef.objects, in the same order.
        objectsList = new List<ObjectMem>(sceneDef.objects.Count);
        foreach (ObjectDef obj in sceneDef.objects) {
            ObjectMem mem = new ObjectMem();
            mem.def = obj;
            mem.PreCreate();
            objectsList.Add(mem);
            mem.InitUseCounter();
        }
        // Temporary data is cleared in a second pass, only after every ObjectMem has run PreCreate
        // and InitUseCounter.
        foreach (ObjectMem obj in objectsList) {
            obj.ClearPreCreateTmpData();
        }
        // Colliders are built the same way as render objects but get no temporary-data clearing
        // pass.
        objectsColliderList = new List<ObjectColliderMem>(sceneDef.objectsCollider.Count);
        foreach (ObjectColliderDef obj in sceneDef.objectsCollider) {
            ObjectColliderMem mem = new ObjectColliderMem();
            mem.def = obj;
            mem.PreCreate();
            objectsColliderList.Add(mem);
            mem.InitUseCounter();
        }

        // The props obtained here are disposed and replaced by OnProjectUploadToCloud.
        sceneProps = project.Prj4_ViewerSceneOpenProps();

        FileMap_Begin();
        preWorksList = new LinkedList<ObjectMem>();
        worksList = new LinkedList<ObjectMem>();
        // All three render lists are preallocated to the object count; renderUpdate refreshes
        // renderList from the buffer through fromRenderListBuf.
        renderList = new List<ObjectMem>(sceneDef.objects.Count);
        renderListBuf = new List<ObjectMem>(sceneDef.objects.Count);
        renderListThread = new List<ObjectMem>(sceneDef.objects.Count);
        yield return 0.3f;
        // The strategy is initialised and threadStep0 runs before threadStart, so the first step
        // is finished before the thread starts.
        srategyInit();
        threadStep0();
        yield return 0.4f;
        threadStart();
        yield return 0.5f;
        // sceneDef is cleared only after objectsList and objectsColliderList were built from it
        // and the thread was started.
        clearSceneDef();
        checkCameraEnable = false;
        // Waits 2000 ticks while progress climbs from 0.5 toward 1.0; for example, after 1000 ms
        // the yield is 0.5 + 1000 / 2000 * 0.5 = 0.75.
        int wait = 2000;
        int tickBegin = Environment.TickCount;
        int tick = tickBegin;
        while (DeltaTicks(tick, tickBegin) < wait) {
            yield return 0.5f + (float)DeltaTicks(tick, tickBegin) / (float)wait * 0.5f;
            tick = Environment.TickCount;
        }
        // Camera checks are turned back on only after the wait, and the start position is then
        // fixed before the scene is marked as loaded.
        checkCameraEnable = true;
        fixCameraStartPos();
        IsSceneLoaded = true;
    }

    /// <summary>
    /// Pushes the KinematicController up out of the ground if needed and centres the navigation
    /// pivot on the scene bounds. The ray starts at the controller base (position minus center) and
    /// points straight down, with a length of half the controller height. The height is clamped to
    /// at least twice the radius, so a short capsule still probes far enough.
    /// </summary>
    void fixCameraStartPos() {
        var keyCtrl = UnityEngine.Object.FindObjectOfType(typeof(KinematicController)) as KinematicController;
        if (keyCtrl != null) {
            var pos = keyCtrl.transform.position - keyCtrl.center;
            var ray = new Ray(pos, new Vector3(0, -1, 0));
            float height = keyCtrl.height;
            if (height < 2.0f * keyCtrl.radius) {
                height = 2.0f * keyCtrl.radius;
            }
            float height_2 = height * 0.5f;
            RaycastHitObj hitObj;
            // With height 1.8 and radius 0.5, the height stays 1.8 and the probe length is 0.9; a
            // hit at distance 0.3 gives dist = -0.6, and the controller is raised by 0.6.
            if (Instance.Raycast(ray, out hitObj, height_2, 268435199, false)) {
                var dist = hitObj.distance - height_2;
                // dist is zero or negative when the ground is at or nearer than half the height,
                // and subtracting it moves the position up by that amount; a positive dist leaves
                // the controller where it is.
                if (dist <= 0) {
                    pos.y -= dist;
                    keyCtrl.transform.position = pos + keyCtrl.center;
                }
            }
        }
        // The navigation pivot is the centre of the BVH bounds; for example, min (0,0,0) and max
        // (10,4,20) give (5,2,10). It is skipped when no BVH or root exists.
        var bvh = GetBvhObjects();
        if (bvh != null) {
            var navPivot = (bvh.m_bvhAabbMin + bvh.m_bvhAabbMax) * 0.5f;
            if (Scene.vimRoot != null) {
                Scene.vimRoot.navigatePivot = navPivot;
            }
        }
    }
    /// <summary>
    /// Call every time a new project is uploaded to the cloud, such projects need
    /// updated scene properties, so this method make them up-to-date, because
    /// studio doesn't notify to viewer about scene altering
    /// </summary>
    /// <param name="project"></param>
    public void OnProjectUploadToCloud(vib.Project project) {
        // Refreshes only when props were already loaded, which PreLoadLocal does. The old props
        // are disposed before new ones are requested, so sceneProps never holds two live
        // instances.
        if (sceneProps != null) {
            sceneProps.Dispose();
            sceneProps = project.Prj4_ViewerSceneOpenProps();
        }
    }

    /// <summary>
    /// Semantic types take priority over object types whenever this returns true; the layer,
    /// visibility and transparency methods all branch on it.
    /// </summary>
    public bool ExistSemanticTypes() {
        return sceneDef.semanticTypes != null && sceneDef.semanticTypes.Count > 0;
    }

    /// <summary>
    /// Returns a new array filled from sceneDef.semanticTypes, so callers can change it without
    /// touching the scene definition; it returns null rather than an empty array when there are no
    /// semantic types.
    /// </summary>
    public string[] GetSemanticTypes() {
        if (!ExistSemanticTypes()) {
            return null;
        }
        var list = new string[sceneDef.semanticTypes.Count];
        for (int i = 0; i < list.Length; i++) {
            list[i] = sceneDef.semanticTypes[i];
        }
        return list;
    }

    /// <summary>
    /// Marks each layer index that at least one object uses, keyed by semanticType when semantic
    /// types exist and by objectType otherwise. Ids outside 0..Length-1 are ignored. For example,
    /// Length 4 with object ids 1, 3 and 7 gives [false, true, false, true]. Colliders are not
    /// counted.
    /// </summary>
    public bool[] GetLayersList(int Length) {
        var list = new bool[Length];
        if (ExistSemanticTypes()) {
            foreach (SceneBuilder2.ObjectMem obj in objectsList) {
                var id = obj.def.semanticType;
                if (id >= 0 && id < list.Length) {
                    list[id] = true;
                }
            }
        } else {
            foreach (SceneBuilder2.ObjectMem obj in objectsList) {
                var id = (int)obj.def.objectType;
                if (id >= 0 && id < list.Length) {
                    list[id] = true;
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Hide or show object layer. Meshes and colliders are hiding at the same time.
    /// </summary>
    /// <param name="type">Object type (object layer). Specify value -1 for show or hide all layers.</param>
    /// <param name="visibility">True - show, false - hide.</param>
    public void ShowLayer(int type, bool visibility) {
        // The same layer key as GetLayersList is used for both objects and colliders; -1 matches
        // everything.
        if (ExistSemanticTypes()) {
            foreach (SceneBuilder2.ObjectMem obj in objectsList) {
                if (type == -1 || type == obj.def.semanticType) {
                    obj.enabled = visibility;
                }
            }
            foreach (SceneBuilder2.ObjectColliderMem objCollider in objectsColliderList) {
                if (type == -1 || type == objCollider.def.semanticType) {
                    objCollider.enabled = visibility;
                }
            }
        } else {
            foreach (SceneBuilder2.ObjectMem obj in objectsList) {
                if (type == -1 || type == (int)obj.def.objectType) {
                    obj.enabled = visibility;
                }
            }
            foreach (SceneBuilder2.ObjectColliderMem objCollider in objectsColliderList) {
                if (type == -1 || type == (int)objCollider.def.objectType) {
                    objCollider.enabled = visibility;
                }
            }
        }
        // Dropping the screenshot sets the state back to None, so renderScene stops returning
        // early and draws the new visibility on the next frame.
        renderDisableScreenshotRequest();
    }

    /// <summary>
    /// True, if any clipping mode is turned on.
    /// </summary>
    public bool Clipping {
        get {
            return _clipping;
        }
    }

    /// <summary>
    /// Current section clipping plane (without clipping box).
    /// </summary>
    public Plane ClippingPlane {
        get {
            return _clippingPlane;
        }
    }

    /// <summary>
    /// Current clipping box.
    /// </summary>
    public ClippingBox clippingBox {
        get {
            return _clippingBox;
        }
    }

    /// <summary>
    /// Set of the top-down-view map clipping planes.
    /// </summary>
    public List<Plane> clippingBoxPlanes {
        // Expands each box plane pair into two planes: normal n with distance d1, and the opposite
        // normal -n with distance d2, stored at indices 2i and 2i+1. The same list instance is
        // overwritten and returned on each read. It must already hold at least twice as many
        // entries as the box has plane pairs.
        get {
            var planes = _clippingBox.planes;
            for (int i = 0; i < planes.Length; i++) {
                var pl1 = new Plane(planes[i].n, planes[i].d1);
                var pl2 = new Plane(-planes[i].n, planes[i].d2);
                _clippingBoxPlanes[i * 2] = pl1;
                _clippingBoxPlanes[i * 2 + 1] = pl2;
            }
            return _clippingBoxPlanes;
        }
    }

    /// <summary>
    /// Turn on/off clipping mode and update shaders and UI.
    /// </summary>
    /// <param name="enable">True, if turn on.</param>
    /// <param name="silently">True, if shouldn't error dialog</param>
    private void ToggleClipping(bool enable, bool silently) {
        // Listeners are told before the same-state check, so enabling fires ClippingChanging(true)
        // even when clipping is already on; disabling fires ClippingChanging(false) only if
        // clipping was on.
        if (!silently && ClippingChanging != null) {
            if (enable) {
                ClippingChanging(true);
            } else {
                if (_clipping) {
                    ClippingChanging(false);
                }
            }
        }

        // Repeat calls stop here, which keeps every save of SSAO, lighting and edge state paired
        // with exactly one restore.
        if (_clipping == enable) return;
        _clipping = enable;

        // Enabling turns culling off and hides water. It saves SSAO and lighting, forces them off
        // and locks them against user changes. It also remembers and disables the edge effect.
        if (enable) {
            Shader.EnableKeyword("CLIPPING_PLANE");
            Shader.DisableKeyword("CLIPPING_PLANE_OFF");
            SwitchCulling(false);
            ToggleWater(false);
            lastSSAO = SettingsService.Instance.CurrentSettings.SSAO;
            SettingsService.Instance.CurrentSettings.SSAO = false;
            SettingsService.Instance.CurrentSettings.SSAOChangable = false;
            lastLighting = SettingsService.Instance.CurrentSettings.Lighting;
            SettingsService.Instance.CurrentSettings.Lighting = false;
            SettingsService.Instance.CurrentSettings.LightingChangable = false;
            // The edge effect is looked up on the 3D camera only once and then cached in
            // edgeEffect.
            if (edgeEffect == null && UnityHelpers.Camera3d != null) {
                // 3d версия камеры нет в скриптах, ссылку на компонент беру отсюда
                edgeEffect = UnityHelpers.Camera3d.GetComponent<EdgeDetectEffectNormals>();
            }
            if (edgeEffect != null) {
                lastEdgeEffect = edgeEffect.enabled;
                if (lastEdgeEffect) {
                    edgeEffect.enabled = false;
                }
            }
        } else {
            // Disabling restores what enabling saved. Each restore is in its own try block, so a
            // failure in one is logged and the rest still run.
            Shader.DisableKeyword("CLIPPING_PLANE");
            Shader.EnableKeyword("CLIPPING_PLANE_OFF");
            try {
                if (SettingsService.Instance != null) {
                    SettingsService.Instance.CurrentSettings.SSAOChangable = true;
                    SettingsService.Instance.CurrentSettings.SSAO = lastSSAO;
                    SettingsService.Instance.CurrentSettings.LightingChangable = true;
                    SettingsService.Instance.CurrentSettings.Lighting = lastLighting;
                }
            } catch (Exception exp) {
                Debug.LogException(exp);
            }
            try {
                if (edgeEffect != null) {
                    edgeEffect.enabled = lastEdgeEffect;
                }
            } catch (Exception exp) {
                Debug.LogException(exp);
            }
            try {
                SwitchCulling(true);
            } catch (Exception exp) {
                Debug.LogException(exp);
            }
            ToggleWater(true);
        }

        // ClippingModeChanged fires only on a real on/off transition, because repeat calls
        // returned earlier.
        if (ClippingModeChanged != null) {
            ClippingModeChanged();
        }
    }

    /// <summary>
    /// Turn off highlighting of objects crossing the clipping plane.
    /// </summary>
    public void TurnOffClippingHighlight() {
        // Passing -1 makes SetClippingHighlightThickness upload -1 as the global thickness.
        SetClippingHighlightThickness(-1);
    }

    /// <summary>
    /// Set thickness of the objects crossing the clipping plane highlighting.
    /// </summary>
    /// <param name="thickness">New highlighting thickness.</param>
    public void SetClippingHighlightThickness(float thickness) {
        // Approximately skips redundant uploads of the global shader value when the thickness
        // barely changes.
        if (!Mathf.Approximately(clippingHighlightThickness, thickness)) {
            clippingHighlightThickness = thickness;
            Shader.SetGlobalFloat("_HighlightThickness", clippingHighlightThickness);
        }
    }

    /// <summary>
    /// True, if section clipping is turned on.
    /// </summary>
    public bool IsSectionClipping {
        get;
        private set;
    }
    public bool IsClippingCube {
        get;
        private set;
    }

    /// <summary>
    /// Set 3D mode clipping according to the given parameters.
    /// </summary>
    /// <param name="normal_P">Normal of the front and back clipping planes.</param>
    /// <param name="dp1">Distance of the front plane.</param>
    /// <param name="dp2">Distance of the back plane.</param>
    /// <param name="normal_K">Normal of the left and right clipping planes.</param>
    /// <param name="dk1">Distance of the left plane to center.</param>
    /// <param name="dk2">Distance of the right plane to center.</param>
    /// <param name="normal_M">Normal of the top and bottom clipping planes.</param>
    /// <param name="dm1">Distance of the top plane.</param>
    /// <param name="dm2">Distance of the bottom plane.</param>
    /// <param name="silently">True, if shouldn't error dialog.</param>
    public void SetClippingCube(Vector3 normal_P, float dp1, float dp2,
            Vector3 normal_K, float dk1, float dk2,
            Vector3 normal_M, float dm1, float dm2, bool silently = false) {
        // Uploads the three plane pairs as global shader values: P into A1..C1 with D1 and D2, K
        // into A3..C3 with D3 and D4, and M into A5..C5 with D5 and D6.
        Shader.SetGlobalFloat("_ClipA1", normal_P.x);
        Shader.SetGlobalFloat("_ClipB1", normal_P.y);
        Shader.SetGlobalFloat("_ClipC1", normal_P.z);
        Shader.SetGlobalFloat("_ClipD1", dp1);
        Shader.SetGlobalFloat("_ClipD2", dp2);

        Shader.SetGlobalFloat("_ClipA3", normal_K.x);
        Shader.SetGlobalFloat("_ClipB3", normal_K.y);
        Shader.SetGlobalFloat("_ClipC3", normal_K.z);
        Shader.SetGlobalFloat("_ClipD3", dk1);
        Shader.SetGlobalFloat("_ClipD4", dk2);

        Shader.SetGlobalFloat("_ClipA5", normal_M.x);
        Shader.SetGlobalFloat("_ClipB5", normal_M.y);
        Shader.SetGlobalFloat("_ClipC5", normal_M.z);
        Shader.SetGlobalFloat("_ClipD5", dm1);
        Shader.SetGlobalFloat("_ClipD6", dm2);

        // SetSectionClipping and ToggleCubeCut each raise ClippingModeChanged only if their own
        // flag changed, and ToggleClipping may raise it once more.
        SetSectionClipping(true);
        ToggleCubeCut(true);
        
        // The box planes are filled in the order P, M, K at indices 0, 1, 2, so clippingBoxPlanes
        // later yields the P pair at 0 and 1, the M pair at 2 and 3, and the K pair at 4 and 5.
        var planes = clippingBox.planes;
        //  front & back
        var p = planes[0];
        p.n = normal_P;
        p.d1 = dp1;
        p.d2 = dp2;
        //  left & right
        var m = planes[1];
        m.n = normal_M;
        m.d1 = dm1;
        m.d2 = dm2;
        //  top & bottom
        var k = planes[2];
        k.n = normal_K;
        k.d1 = dk1;
        k.d2 = dk2;

        ToggleClipping(true, silently);
    }

    /// <summary>
    /// True, if map clipping is turned on.
    /// </summary>
    public bool IsMapClipping {
        get;
        private set;
    }

    public float MapClippingLevel {
        get;
        private set;
    }

    /// <summary>
    /// Set 3D mode clipping according to the given parameters.
    /// </summary>
    /// <param name="normal">Normal of the clipping plane.</param>
    /// <param name="D">Distance to clipping plane.</param>
    /// <param name="silently">True, if shouldn't error dialog.</param>
    public void SetClippingPlane(Vector3 normal, float D, bool silently = false) {
        // A single section plane reuses the first plane slot. Its second distance is set 20 past
        // the first, so D = 5 gives _ClipD2 = 25, and the cube cut is switched off.
        Shader.SetGlobalFloat("_ClipA1", normal.x);
        Shader.SetGlobalFloat("_ClipB1", normal.y);
        Shader.SetGlobalFloat("_ClipC1", normal.z);
        Shader.SetGlobalFloat("_ClipD1", D);
        Shader.SetGlobalFloat("_ClipD2", D + 20);
        SetSectionClipping(true);
        ToggleCubeCut(false);

        // Only the single-plane path writes _clippingPlane; the cube path leaves it unchanged.
        _clippingPlane.normal = normal;
        _clippingPlane.distance = D;
        ToggleClipping(true, silently);
    }

    private void ToggleCubeCut(bool enabled) {
        // The variable holds the previous flag value, which is compared after the update so
        // ClippingModeChanged fires only on a change; the shader flag is uploaded on every call.
        bool IsClippingCube_changed = IsClippingCube;
        IsClippingCube = enabled;
        Shader.SetGlobalFloat("_IsCubeCut", enabled ? 1 : 0);
        if (IsClippingCube_changed != IsClippingCube) {
            if (ClippingModeChanged != null) {
                ClippingModeChanged();
            }
        }
    }

    /// <summary>
    /// Set top-down-view map clipping according to the given parameters.
    /// </summary>
    /// <param name="ylevel">Y coordinate of the horizontal clipping plane.</param>
    /// <param name="silently">True, if shouldn't error dialog.</param>
    public void SetMapClipping(float ylevel, bool silently = false) {
        // Map clipping is tracked apart from section clipping, so both can be active at once; the
        // level is kept for MapClippingLevel and uploaded as _MapLevel.
        IsMapClipping = true;
        MapClippingLevel = ylevel;
        Shader.SetGlobalFloat("_MapLevel", ylevel);
        Shader.SetGlobalFloat("_IsMapEnabled", 1.0f);
        ToggleClipping(true, silently);
    }

    /// <summary>
    /// Disable top-down-view map clipping.
    /// </summary>
    public void DisableMapClipping(bool silently = false) {
        IsMapClipping = false;
        Shader.SetGlobalFloat("_IsMapEnabled", 0.0f);
        // Global clipping is switched off only when section clipping is also off; otherwise only
        // the map part is disabled.
        if (!IsSectionClipping && !IsMapClipping) {
            ToggleClipping(false, silently);
        }
    }

    /// <summary>
    /// Clipping mode switcher.
    /// </summary>
    /// <param name="clip">True, to enable section clipping.</param>
    private void SetSectionClipping(bool clip) {
        // The same compare-after-update pattern as ToggleCubeCut: _IsSectionCut is always
        // uploaded, and the event fires only on a change.
        var IsSectionClipping_changed = IsSectionClipping;
        IsSectionClipping = clip;
        Shader.SetGlobalFloat("_IsSectionCut", clip ? 1 : 0);
        if (IsSectionClipping_changed != IsSectionClipping) {
            if (ClippingModeChanged != null) {
                ClippingModeChanged();
            }
        }
    }

    /// <summary>
    /// Disable section clipping.
    /// </summary>
    public void DisableSectionClipping(bool silently = false) {
        SetSectionClipping(false);
        // Map clipping, if active, keeps the global clipping state on.
        if (!IsSectionClipping && !IsMapClipping) {
            ToggleClipping(false, silently);
        }
    }

    /// <summary>
    /// Disable any clipping.
    /// </summary>
    public void DisableClipping(bool silently = false) {
        // DisableMapClipping already switches clipping off because section clipping is now false.
        // The final ToggleClipping then finds _clipping false, sends no notification and returns
        // early.
        SetSectionClipping(false);
        DisableMapClipping(silently);
        ToggleClipping(false, silently);
    }

    /// <summary>
    /// Turn on/off water meshes.
    /// </summary>
    /// <param name="enable">True, to turn on.</param>
    public void ToggleWater(bool enable) {
        // Only objects with a created instance are toggled; water objects instantiated after this
        // call are not updated by it.
        if (_water == enable) return;
        _water = enable;
        foreach (SceneBuilder2.ObjectMem om in objectsList) {
            if (!om.bWater) continue;
            if (om.instance == null) continue;
            om.instance.SetActive(enable);
        }
    }

    /// <summary>
    /// Getter for culling state switcher.
    /// </summary>
    public bool Culling {
        get {
            return _culling;
        }
        private set { _culling = value; }
    }

    /// <summary>
    /// Switch culling state.
    /// </summary>
    /// <param name="culling">Culling state to set.</param>
    private void SwitchCulling(bool culling) {
        // Switches every material's shader between its plain name and its CullingOffShaderSuffix
        // variant by editing the shader name. Turning culling on strips the suffix where present.
        // Turning it off appends the suffix unless the name already contains
        // TransparencyShaderSuffix, so transparent materials are left alone.
        if (Culling == culling) return;
        Culling = culling;

        bool transparency = !culling;

        // The tick is raised once per call. A material shared by several objects is stamped with
        // it after being handled, so it is changed only once in this pass.
        ++materials_change_tick;
        foreach (var objMem in objectsList) {
            if (objMem.materialsMem == null) {
                continue;
            }

            for (int i = 0; i < objMem.materialsMem.Length; i++) {
                foreach (var matMem in objMem.materialsMem[i]) {

                    if (matMem.change_tick == materials_change_tick) {
                        continue;
                    }

                    if (matMem.instance != null && matMem.instance.shader != null) {
                        string shader_name = matMem.instance.shader.name;
                        if (!transparency) {
                            // выключаем Transparency
                            int pos = shader_name.LastIndexOf(CullingOffShaderSuffix);
                            if (pos == -1) {
                                // у данного материала шейдер без CullingOff, ничего не делаем
                                continue;
                            }
                            // Remove(pos) cuts everything from the last occurrence of the suffix,
                            // so a name of X plus CullingOffShaderSuffix becomes X.
                            shader_name = shader_name.Remove(pos);
                        } else {
                            // включаем Transparency
                            int pos = shader_name.LastIndexOf(TransparencyShaderSuffix);
                            if (pos < 0) {
                                // у данного материала шейдер без Transparency, добавляем
                                shader_name += CullingOffShaderSuffix;
                            } else {
                                // у данного материала уже шейдер с Transparency, ничего не делаем
                                continue;
                            }
                        }
                        // When Shader.Find returns null for the built name, the material keeps its
                        // current shader.
                        var shader = Shader.Find(shader_name);
                        if (shader != null) {
                            // _uv2Step is read before the shader swap and written back after it,
                            // so its value is carried over to the new shader.
                            var tmpUV2step = new Vector4(0, 0, 0, 0);
                            var hasUV2Step = matMem.instance.HasProperty("_uv2Step");
                            if (hasUV2Step) {
                                tmpUV2step = matMem.instance.GetVector("_uv2Step");
                            }
                            matMem.instance.shader = shader;
                            if (hasUV2Step) {
                                matMem.instance.SetVector("_uv2Step", tmpUV2step);
                            }
                        }
                    }
                    
                    // The paths that continue before this line leave the stamp unchanged, so those
                    // materials are examined again if another object shares them, with the same
                    // result.
                    matMem.change_tick = materials_change_tick;
                }
            }
        }
        renderDisableScreenshotRequest();
    }

    /// <summary>
    /// Adds or removes TransparencyShaderSuffix on the shaders of every object in the given layer
    /// (-1 for all), using the same semantic-or-object-type key as ShowLayer. The global alpha is
    /// set to 0.25 on every call. The result depends on the current culling state: with culling
    /// off, the CullingOff suffix is taken away before Transparency is added and put back when
    /// Transparency is removed.
    /// </summary>
    public void TransparencyLayer(int type, bool visibility) {
        Shader.SetGlobalFloat("_alphaBlendGlobal", 0.25f);
        bool transparency = !visibility;
        bool useSemanticTypes = ExistSemanticTypes();

        ++materials_change_tick;
        foreach (var objMem in objectsList) {
            // The layer key is semanticType when semantic types exist and otherwise the numeric
            // objectType, the same choice as ShowLayer and GetLayersList.
            if (type != -1 && type != (useSemanticTypes ? objMem.def.semanticType : (int)objMem.def.objectType)) {
                continue;
            }

            if (objMem.materialsMem == null) {
                continue;
            }

            for (int i = 0; i < objMem.materialsMem.Length; i++) {
                foreach (var matMem in objMem.materialsMem[i]) {

                    if (matMem.change_tick == materials_change_tick) {
                        continue;
                    }

                    if (matMem.instance != null && matMem.instance.shader != null) {
                        string shader_name = matMem.instance.shader.name;
                        if (!transparency) {
                            // выключаем Transparency
                            int pos = shader_name.LastIndexOf(TransparencyShaderSuffix);
                            if (pos == -1) {
                                // у данного материала шейдер без Transparency, ничего не делаем
                                continue;
                            }
                            // With culling off, removing transparency must bring back the
                            // CullingOff variant that SwitchCulling would have set.
                            shader_name = shader_name.Remove(pos);
                            if (!Culling) {
                                shader_name += CullingOffShaderSuffix;
                            }
                        } else {
                            // включаем Transparency
                            if (!Culling) {
                                int pos = shader_name.LastIndexOf(CullingOffShaderSuffix);
                                if (pos >= 0) {
                                    shader_name = shader_name.Remove(pos);
                                }
                            }
                            shader_name += TransparencyShaderSuffix;
                        }
                        var shader = Shader.Find(shader_name);
                        if (shader != null) {
                            var tmpUV2step = new Vector4(0, 0, 0, 0);
                            var hasUV2Step = matMem.instance.HasProperty("_uv2Step");
                            if (hasUV2Step) {
                                tmpUV2step = matMem.instance.GetVector("_uv2Step");
                            }
                            matMem.instance.shader = shader;
                            if (hasUV2Step) {
                                matMem.instance.SetVector("_uv2Step", tmpUV2step);
                            }
                        }
                    }

                    matMem.change_tick = materials_change_tick;
                }
            }
        }

        // Colliders in the same layer get the same transparency flag, using the same key choice.
        if (useSemanticTypes) {
            foreach (var objCollider in objectsColliderList) {
                if (type == -1 || type == objCollider.def.semanticType) {
                    objCollider.transparency = transparency;
                }
            }
        } else {
            foreach (var objCollider in objectsColliderList) {
                if (type == -1 || type == (int)objCollider.def.objectType) {
                    objCollider.transparency = transparency;
                }
            }
        }
        renderDisableScreenshotRequest();
    }

    /// <summary>
    /// True if avi mode is on.
    /// </summary>
    public bool IsAviMode {
        get { return _aviMode; }
        // Enabling avi mode drops any screenshot so that frames are rendered live; disabling it
        // leaves the screenshot state as it is.
        set {
            if (_aviMode == value) return;
            if (value) {
                renderDisableScreenshotRequest();
            }
            _aviMode = value;
        }
    }

    public bool IsAviModeFrameReady {
        get {
            if (!IsAviMode) {
                return false;
            }
            // A frame counts as ready once the camera has moved less than 0.1 units and rotated
            // less than 0.001 degrees from envCameraLastPosition and envCameraLastRotation, and
            // scene streaming has stopped.
            if (Vector3.Distance(envCameraLastPosition, cameraTransform.position) < 0.1f &&
                    Vector3.Distance(envCameraLastRotation.eulerAngles, cameraTransform.rotation.eulerAngles) < 0.001f &&
                    !SceneStreamingInProgress) {
                return true;
            }
            return false;
        }
    }

    private bool ScreenShotExist {
        get {
            return screenShotState == ScreenShotState.Exist;
        }
    }

    private bool ScreenShotExistOrInterval {
        get {
            return screenShotState == ScreenShotState.Exist || screenShotState == ScreenShotState.ExistInterval;
        }
    }

    /// <summary>
    /// Only sets a flag, and only in the None or Interval state; renderUpdate reads the flag and
    /// moves the state to Request.
    /// </summary>
    private void ScreenShotRequest() {
        if (VRManager.VRActive) {
            return;
        }
        if (screenShotState == ScreenShotState.None || screenShotState == ScreenShotState.Interval) {
            screenShotRequestFlag = true;
        }
    }

    /// <summary>
    /// While a screenshot is shown in place of the scene, sun shafts and post effects are off. In
    /// every other state, sun shafts follow the current settings and post effects are on.
    /// </summary>
    private void UpdatePostEffectsByScreenShotState() {
        if (VRManager.VRActive) {
            return;
        }

        var cam = UnityHelpers.Camera3d;
        if (cam == null) {
            return;
        }

        var sunShafts = cam.GetComponent<SunShafts>();
        switch (screenShotState) {
            case ScreenShotState.ExistInterval:
            case ScreenShotState.Exist: {
                    if (sunShafts != null) {
                        sunShafts.enabled = false;
                    }
                    PostEffectsEnabled = false;
                }
                break;
            default: {
                    if (sunShafts != null && SettingsService.Instance != null) {
                        sunShafts.enabled = SettingsService.Instance.CurrentSettings.SunShafts;
                    }
                    PostEffectsEnabled = true;
                }
                break;
        }
    }

    /// <summary>
    /// Runs only in the Request state. It renders into a temporary texture that is reallocated when
    /// the screen size changes, uses an HDR format when settings ask for it, and passes an
    /// antialiasing sample count of at least 1.
    /// </summary>
    public void renderMakeScreenshot() {
        if (VRManager.VRActive) {
            return;
        }

        if (screenShotState != ScreenShotState.Request) {
            return;
        }
        if (backupTexture != null) {
            if (backupTexture.width != Screen.width || backupTexture.height != Screen.height) {
                RenderTexture.ReleaseTemporary(backupTexture);
                backupTexture = null;
            }
        }
        if (backupTexture == null) {
            backupTexture = RenderTexture.GetTemporary(
                Screen.width, Screen.height, 24,
                SettingsService.Instance.CurrentSettings.HDR ? RenderTextureFormat.DefaultHDR :
                RenderTextureFormat.Default,
                RenderTextureReadWrite.Default,
                Math.Max(1, QualitySettings.antiAliasing));
        }
        bool screenShotComplete = ScreenshotMaker.Instance.RenderToTarget(backupTexture);
        // If every object counted for the screenshot was requested, the image is final (Exist).
        // Otherwise ExistInterval starts a timer, and renderUpdate uses it to request a larger
        // batch later. A failed render returns the state to None.
        if (screenShotComplete) {
            if (screenShotRequestObjectsAll == screenShotRequestObjects) {
                screenShotState = ScreenShotState.Exist;
            } else {
                screenShotIntervalStart = Environment.TickCount;
                screenShotState = ScreenShotState.ExistInterval;
            }
        } else {
            screenShotState = ScreenShotState.None;
        }
        UpdatePostEffectsByScreenShotState();
    }

    public void renderDisableScreenshotRequest() {
        screenShotState = ScreenShotState.None;
        UpdatePostEffectsByScreenShotState();
    }

    /// <summary>
    /// Releases the temporary texture as well as resetting the state, unlike
    /// renderDisableScreenshotRequest, which keeps the texture for reuse.
    /// </summary>
    private void renderDeleteScreenshot() {
        if (backupTexture != null) {
            RenderTexture.ReleaseTemporary(backupTexture);
            backupTexture = null;
        }
        screenShotState = ScreenShotState.None;
        UpdatePostEffectsByScreenShotState();
    }

    public RenderTexture RenderImage {
        get {
            // The cached image is exposed only while a screenshot is complete or partly complete;
            // in every other state the result is null.
            if (ScreenShotExistOrInterval) {
                return backupTexture;
            } else {
                return null;
            }
        }
    }

    /// <summary>
    /// Keeps a smoothed object rate, updateObjects divided by updateDeltaTime. The first call takes
    /// the raw rate and later calls blend 95% old with 5% new. When the last delta is more than 20%
    /// off the updateObjectsTime target, n is capped at target times rate, but never below 1.
    /// Otherwise n is capped at the previous updateObjects. For example, target 20, delta 30 and
    /// rate 50 give a cap of 1000.
    /// </summary>
    private int computeUpdateObjects(int n) {
        if (updateObjectsSpeed == 0) {
            updateObjectsSpeed = updateObjects / updateDeltaTime();
        } else {
            updateObjectsSpeed = updateObjectsSpeed * 0.95f +
                updateObjects / updateDeltaTime() * 0.05f;
        }
        if (updateDeltaTime() < updateObjectsTime - 0.2f * updateObjectsTime ||
            updateObjectsTime + 0.2f * updateObjectsTime < updateDeltaTime()) {
            var estimatedUpdateObjects = (int)(updateObjectsTime * updateObjectsSpeed);
            if (estimatedUpdateObjects == 0) {
                estimatedUpdateObjects = 1;
            }

            if (n > estimatedUpdateObjects) {
                n = estimatedUpdateObjects;
            }
        } else {
            if (n > updateObjects) {
                n = updateObjects;
            }
        }
        return n;
    }

    private void renderUpdate() {
        // The render list is refreshed from the buffer only in the None and Interval states, so
        // the list stays fixed while a screenshot is being built or shown.
        if (screenShotState == ScreenShotState.None || screenShotState == ScreenShotState.Interval) {
            fromRenderListBuf();
        }
        var _updateObjects = renderList.Count;
        // The state machine runs only when updateObjects is positive; with 0, every entry of
        // renderList is taken.
        if (updateObjects > 0) {
            switch (screenShotState) {
                case ScreenShotState.None:
                    if (!IsAviMode) {
                        _updateObjects = computeUpdateObjects(_updateObjects);
                        // The && binds tighter than ||, so a pending request flag alone is enough
                        // to enter Interval, even while the camera moves or memory is full.
                        if (!envCameraTransformChanged && !updateObjectsChanged &&
                            strategy_cur_mem < strategy_max_mem ||
                            screenShotRequestFlag) {
                            screenShotInterval = SettingsService.Instance.CurrentSettings.ScreenShotInterval;
                            screenShotIntervalStart = Environment.TickCount;
                            screenShotState = ScreenShotState.Interval;
                        }
                    }
                    break;
                case ScreenShotState.Interval:
                    // A change of camera, objects or memory cancels the wait and returns to None,
                    // unless a screenshot was explicitly requested.
                    if (envCameraTransformChanged || updateObjectsChanged ||
                        strategy_cur_mem >= strategy_max_mem) {
                        if (!screenShotRequestFlag) {
                            _updateObjects = computeUpdateObjects(_updateObjects);
                            screenShotState = ScreenShotState.None;
                            break;
                        }
                    }
                    if ((DeltaTicks(Environment.TickCount, screenShotIntervalStart) > screenShotInterval ||
                        screenShotRequestFlag)) {
                        // Splits the full object count into 1 to 8 screenshot batches. For
                        // example, 1000 objects with updateObjects 300 give 3 batches of 333, so
                        // the first request draws 333 of 1000.
                        var _request_num = _updateObjects / updateObjects;
                        if (_request_num < 1) {
                            _request_num = 1;
                        } else if (_request_num > 8) {
                            _request_num = 8;
                        }

                        screenShotRequestObjectsStep = _updateObjects / _request_num;
                        if (screenShotRequestObjectsStep == 0) {
                            screenShotRequestObjectsStep = 1;
                        }
                        screenShotRequestObjects = screenShotRequestObjectsStep;
                        screenShotRequestObjectsAll = _updateObjects;
                        _updateObjects = screenShotRequestObjects;

                        screenShotRequestFlag = false;
                        screenShotState = ScreenShotState.Request;
                        (Scene.vimRoot as Scene2).renderScreenShotRequest();
                    } else {
                        _updateObjects = computeUpdateObjects(_updateObjects);
                    }
                    break;
                case ScreenShotState.Request:
                    _updateObjects = updateObjects;
                    break;
                case ScreenShotState.ExistInterval:
                    // In ExistInterval, a camera move drops the partial screenshot, and full
                    // memory accepts it as final. Every 2000 ms the batch grows by one step,
                    // clamped to the total: 333, 666, 999, then 1000.
                    if (envCameraTransformChanged) {
                        _updateObjects = computeUpdateObjects(_updateObjects);
                        screenShotState = ScreenShotState.None;
                        UpdatePostEffectsByScreenShotState();
                    } else if (strategy_cur_mem >= strategy_max_mem) {
                        screenShotState = ScreenShotState.Exist;
                        _updateObjects = updateObjects;
                    } else if (DeltaTicks(Environment.TickCount, screenShotIntervalStart) > 2000) {
                        screenShotRequestObjects += screenShotRequestObjectsStep;
                        if (screenShotRequestObjects > screenShotRequestObjectsAll) {
                            screenShotRequestObjects = screenShotRequestObjectsAll;
                        }
                        _updateObjects = screenShotRequestObjects;
                        screenShotState = ScreenShotState.Request;
                        (Scene.vimRoot as Scene2).renderScreenShotRequest();
                    } else {
                        _updateObjects = updateObjects;
                    }
                    break;
                case ScreenShotState.Exist:
                    if (envCameraTransformChanged) {
                        _updateObjects = computeUpdateObjects(_updateObjects);
                        screenShotState = ScreenShotState.None;
                        UpdatePostEffectsByScreenShotState();
                    } else {
                        _updateObjects = updateObjects;
                    }
                    break;

            }
        }
        // The change flag is cleared every frame, so updateObjectsChanged describes only the
        // changes made since the last renderUpdate.
        updateObjects = _updateObjects;
        updateObjectsChanged = false;
    }

    /// <summary>
    /// Every assignment drops the current screenshot, even when the value does not change;
    /// OnSceneRenderChanged fires only when the value does change.
    /// </summary>
    public static bool doRender {
        get {
            return _render;
        }
        set {
            bool render_changed = _render;
            _render = value;
            if (Instance != null) {
                Instance.renderDisableScreenshotRequest();
            }
            if (render_changed != _render) {
                if (SceneBuilder2.OnSceneRenderChanged != null) {
                    SceneBuilder2.OnSceneRenderChanged(_render);
                }
            }
        }
    }

    public void renderScene(Camera cam) {
        // While a complete or partial screenshot is shown outside VR, nothing is drawn, including
        // backlight meshes.
        if (ScreenShotExistOrInterval && !VRManager.VRActive) {
            return;
        }
        if (_render) {
            // Draws only the first updateObjects entries of renderList, so updateObjects must not
            // exceed renderList.Count. Entries are skipped when disabled, when they have no
            // current LOD, or when they already have a GameObject instance that renders itself.
            // Each submesh k is drawn with material k.
            for (int i = 0; i < updateObjects; i++) {
                ObjectMem om = renderList[i];
                int lod = om.currentLod;
                if (!om.enabled || lod < 0 || om.instance != null) {
                    continue;
                }
                var ms = om.meshMem.instance[lod].mesh;
                var ma = om.materials[lod];
                for (int k = 0; k < ma.Length; k++) {
                    Graphics.DrawMesh(ms, om.instanceMatrix, ma[k], 0, cam, k);
                }
            }
        }
        // Backlight meshes are drawn even when _render is false, using the matrix of the object
        // they highlight.
        foreach (KeyValuePair<SceneBuilder2.ObjectColliderMem, SceneBuilder2.BacklightObjectWrapper> pair in backlightObjects) {
	        SceneBuilder2.BacklightObjectWrapper wrapper = pair.Value;
	        if (wrapper == null) continue;
	        if (wrapper.backlightMesh == null || wrapper.backlightObject == null) continue;
	        Graphics.DrawMesh(wrapper.backlightMesh, wrapper.backlightObject.instanceMatrix, wrapper.backlightMaterial, 0, cam, 0);
	    }
    }

    /// <summary>
    /// Make plane box around given position.
    /// </summary>
    /// <param name="position">Position to construct planes around.</param>
    /// <param name="distance">Distance from the given position to each plane.</param>
    /// <returns>Array of planes of the plane box.</returns>
    public Plane[] GenerateBoxPlanesAroundPoint(Vector3 position, float distance) {
        // Builds the eight corners of an axis-aligned cube with half-size distance around
        // position, and one plane through three corners for each face.
        Plane[] planes = new Plane[6];

        float offset = distance;

        // With position at the origin and distance 1, the planes in array order lie on y = -1, z =
        // 1, x = 1, z = -1, x = -1 and y = 1. Each normal's direction follows the winding order of
        // its three points.
        Vector3 XpZpYn = new Vector3(position.x - offset, position.y - offset, position.z + offset);
        Vector3 XpYnZp = new Vector3(position.x + offset, position.y - offset, position.z + offset);
        Vector3 YnXpZn = new Vector3(position.x + offset, position.y - offset, position.z - offset);
        Vector3 YnXpZp = new Vector3(position.x - offset, position.y - offset, position.z - offset);
        Vector3 XpZpYp = new Vector3(position.x - offset, position.y + offset, position.z + offset);
        Vector3 XpYpZp = new Vector3(position.x + offset, position.y + offset, position.z + offset);
        Vector3 YpXpZn = new Vector3(position.x + offset, position.y + offset, position.z - offset);
        Vector3 YpXpZp = new Vector3(position.x - offset, position.y + offset, position.z - offset);

        // front plane
        planes[0] = new Plane(XpZpYn, XpYnZp, YnXpZn);
        // left plane
        planes[1] = new Plane(XpYnZp, XpZpYn, XpZpYp);
        // top plane
        planes[2] = new Plane(YpXpZn, YnXpZn, XpYnZp);
        // right plane
        planes[3] = new Plane(YnXpZn, YpXpZn, YpXpZp);
        // bottom plane
        planes[4] = new Plane(XpZpYn, YnXpZp, YpXpZp);
        // back plane
        planes[5] = new Plane(YpXpZp, XpYpZp, XpZpYp);
        
        return planes;
    }
}
