/*
 * Manages memory budgeting and scene streaming for a 3D scene builder, along with environment
 * setup and worker-thread loading helpers. A per-tick update adds texture-cache and tile-cache
 * usage to a running memory total. It compares that total against red and green thresholds derived
 * from a maximum and minimum budget, and steps a set of streaming flags up or down at most once
 * every 100 ticks. Initialization sizes the budget from textures, lightmaps, meshes, materials and
 * colliders already requested, while low-memory warnings lower the ceiling and recompute the
 * thresholds. Thread-side routines load BVH trees, poll a native texture loader and walk BVH nodes
 * to decide which colliders and objects to load or drop, sharing tick counters and a priority list
 * with the update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;

using Amazon;
using Amazon.Util;

using UnityEngine;

using vib;
using vim;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;


using aux;
using weather;

/// <summary>
/// 
/// Builds and displays a 3D scene.
/// SceneBuilder2 asynchronously load scene data from the project.
/// Scene loading process has two step: "Synchronization" and "Async". "Synchronization" step completes in one frame 
///  and "Async" step works asynch.
/// In "Synchronization" step SceneBuilder2 create top-level stuctures of scene and request resources from
///  ResourceSystem2. All requests sends to threadPool as tasks
/// "Async" step get results from ResourceSystem2.
/// After creation of scene special "scene check" routine periodically performed by SceneBuilder2. "scene check" work
///  in main thread to avoid the overload of the GPU and makes frustum culling and culling by occlusion 
///  with overlapped volumes and objects.
/// </summary>
public sealed unsafe partial class SceneBuilder2 
{
    #region Strategy settings
    /// <summary>
    /// Tests only the StreamFrustum bit; several bits can be set at once, so it is checked
    /// independently of StreamArea.
    /// </summary>
    private bool strategyIsStreamFrustum { get { return (strategy & (Strategy.StreamFrustum)) != 0; } }
    private bool strategyIsStreamArea { get { return (strategy & (Strategy.StreamArea)) != 0; } }

    public Strategy StartegyCurrent 
    {
        get
        {
            return strategy;
        }
    }

    /// <summary>
    /// The ceiling from which the red zone is placed, lowered by low-memory warnings. These
    /// counters are read-only views of values that strategy code updates, partly under
    /// strategy_lock_mem.
    /// </summary>
    public long Strategy_max_mem
    {
        get
        {
            return strategy_max_mem;
        }
    }

    public long Strategy_cur_mem
    {
        get
        {
            return strategy_cur_mem;
        }
    }

    public long Strategy_cur_mem_textures
    {
        get
        {
            return strategy_cur_mem_textures;
        }
    }

    public long Strategy_cur_mem_lightmaps
    {
        get
        {
            return strategy_cur_mem_lightmaps;
        }
    }

    public long Strategy_cur_mem_meshes
    {
        get
        {
            return strategy_cur_mem_meshes;
        }
    }

    public long Strategy_cur_mem_colliders
    {
        get
        {
            return strategy_cur_mem_colliders;
        }
    }

    public int Strategy_cur_mem_buf
    {
        get
        {
            return strategy_cur_mem_buf;
        }
    }

    public long Strategy_cur_mem_texture_cache
    {
        get
        {
            return strategy_cur_mem_texture_cache;
        }
    }

    public long Strategy_cur_mem_tiles_cache
    {
        get
        {
            return strategy_cur_mem_tiles_cache;
        }
    }

    public bool SceneStreamingInProgress { get; private set; }

    private long stategyGetMemApp() 
    {
        return 0;
    }

    /// <summary>
    /// Lowers the budget ceiling to the larger of the running average and the current usage, so the
    /// thresholds fall just above what is in use. With an application memory figure, it acts only
    /// when that figure exceeds the largest one recorded, and before any is recorded it ignores
    /// figures below the startup minimum. Without a figure, only the first warning is acted upon.
    /// </summary>
    public void strategyOnLowMemoryWarning() 
    {
        strategy_LowMemoryWarning_counter++;
        long appMem = stategyGetMemApp();
        if (appMem != 0)
        {       
            if (startegy_min_app_mem > 0 && startegy_max_app_mem == 0 && appMem < startegy_min_app_mem)
                return; // not cutting to app's startup
            
            if (startegy_max_app_mem > appMem)
                return; // Only growth is interesting
            
            startegy_max_app_mem = appMem;
            lock (strategy_lock_mem)
            {
                long mem = strategy_avegare_mem; // Use computed average
                if (mem < strategy_cur_mem) mem = strategy_cur_mem;
                strategy_max_mem = mem;
                // Keeps the floor below the new ceiling; for example, a ceiling of 300 MB with a
                // floor of 320 MB makes the floor 290 MB.
                if (strategy_min_mem > strategy_max_mem) strategy_min_mem = strategy_max_mem - 10*1024*1024;
                strategyComputeRedGreenMem();
            }
        }
        else
        {
            if (strategy_LowMemoryWarning_counter != 1) return; // Only first is interesting

            lock (strategy_lock_mem)
            {
                long mem = strategy_avegare_mem; // Use computed average
                if (mem < strategy_cur_mem) mem = strategy_cur_mem;
                strategy_max_mem = mem;
                if (strategy_min_mem > strategy_max_mem) strategy_min_mem = strategy_max_mem - 10*1024*1024;
                strategyComputeRedGreenMem();
            }
        }

        // Resetting the change tick lets the next strategyUpdate act at once in the red zone,
        // because that branch skips its 100-tick wait while strategy_changes_tick is 0.
        strategy_changes_tick = 0;
    }

    /// <summary>
    /// Keeps a running average of strategy_cur_mem that gives the new sample one tenth of the
    /// weight. At most every 3 ticks and 3 environment updates, it compares the application memory
    /// figure with the peak recorded at the warning and shifts the floor and the current usage up
    /// by any growth.
    /// </summary>
    private void strategyCheckAppMem()
    {
        // A zero average means there is no sample yet, so the first sample seeds it directly.
        // Later samples blend in; for example, an average of 100 MB and a current value of 200 MB
        // give (900+200)/10 = 110 MB.
        if (strategy_avegare_mem == 0) {
            strategy_avegare_mem = strategy_cur_mem;
        } else {
            strategy_avegare_mem = (strategy_avegare_mem * 9 + strategy_cur_mem) / 10;
        }

        if (startegy_max_app_mem == 0) return; // Nothing to do

        if (strategy_cur_tick - strategy_check_app_mem_tick < 3) return; // Too often, we need to averaging
        if (envUpdateCounter - strategy_check_app_update_counter < 3) return; // Too often, we need to averaging

        strategy_check_app_mem_tick = strategy_cur_tick;
        strategy_check_app_update_counter = envUpdateCounter;
        long appMem = stategyGetMemApp();

        if (appMem == 0) return; // No data

        if (appMem > startegy_max_app_mem)
        {
            // System need NOT MORE memory than at first cut
            long delta = appMem - startegy_max_app_mem;
            lock (strategy_lock_mem)
            {
                // Caps the growth so the floor stays at least 10 MB below the ceiling; for
                // example, max 500 MB, min 480 MB and delta 30 MB give delta 10 MB and a new min
                // of 490 MB.
                if (strategy_min_mem + delta > strategy_max_mem - 10 * 1024 * 1024) delta = strategy_max_mem - 10 * 1024 * 1024 - strategy_min_mem;

                strategy_min_mem += delta;
                strategy_cur_mem += delta;

                strategyComputeRedGreenMem();
            }
        }
    }

    /// <summary>
    /// Places the red threshold one red-zone width below the ceiling and the green threshold one
    /// yellow-zone width below red, falling back to midpoints when a zone would reach the floor.
    /// Example: max 500, red zone 100 and min 200 give red 400, and a yellow zone of 100 gives
    /// green 300. With min 450, red becomes (500+450)/2 = 475 and green (475+450)/2 = 462.
    /// </summary>
    private void strategyComputeRedGreenMem() 
    {
        // 1. Когда выше красной зоны - выгружаем (из красного в желтое).
        strategy_red_mem = strategy_max_mem - strategy_red_zone_mem;
        if (strategy_red_mem <= strategy_min_mem) {
            strategy_red_mem = (strategy_max_mem + strategy_min_mem) / 2;
        }

        // 2. Когда ниже зеленой  - загружаем (из желтого в зеленое).
        strategy_green_mem = strategy_red_mem - strategy_yellow_zone_mem;
        if (strategy_green_mem < strategy_min_mem) {
            strategy_green_mem = (strategy_red_mem + strategy_min_mem) / 2;
        }
    }

    /// <summary>
    /// Chooses the starting strategy from the memory already committed by resources that are in
    /// use. The floor absorbs the material reserves first. If the floor plus textures, lightmaps
    /// and mesh and collider data exceed the ceiling, the free space is split between geometry and
    /// images to pick streaming flags. The floor is then added to the current usage and the zones
    /// are computed from the resulting budget.
    /// </summary>
    private void srategyInit() 
    {
        initStrategyMem();
        strategy_max_mem = _strategy_max_mem;
        strategy_min_mem = _strategy_min_mem;

        // Считаем память, заранее заказанную
        long textSize = 0;
        long ligtsSize = 0;
        long metrixSize = 0;
        long dataMeshSize = 0;
        long lightMaterialSize = 0;
        long materialSize = 0;

        // Добавляем все, что не в IDLE. Иначе мы сейчас возьмем текстуру, она уйдет в IDLE, а мы об этом не узнаем.
        foreach(var texture in textures) {
            if (texture.useCounter >= 0) textSize += texture.memSize;
        }

        foreach (var texture in lightMaps)
        {
            if (texture.useCounter >= 0) ligtsSize += texture.memSize;
        }
        
        foreach (var material in materials)
        {
            if (material.useCounter >= 0) materialSize += 512; // запас в 512 байт на еденичный материал
        }

        foreach (var meshIt in meshes) 
        {
            if (meshIt.useCounter < 0) continue;
            for (int i = 0; i < meshIt.instance.Length; ++i) 
            {
                metrixSize += meshIt.instance[i].memUsage.sysAndDriver;
                dataMeshSize += meshIt.instance[i].memUsage.sys;
            }
        }

        foreach (var objIt in objectsList) 
        {
            // Only objects with a full six-sided ambient cube or at least one lightmap have their
            // mesh materials counted in the reserve.
            if (objIt != null && objIt.meshMem != null && (((objIt.def.ambientCube != null && objIt.def.ambientCube.Count == 6) || (objIt.def.lightMaps != null && objIt.def.lightMaps.Count > 0))))
            {
                for (int i = 0; i < objIt.meshMem.instance.Length; ++i) 
                {
                    lightMaterialSize += objIt.meshMem.instance[i].materialsMem.Length * 512; // запас в 512 байт на еденичный материал
                }
            }
        }

        long cWriteData = 0;
        foreach (var colliderIt in colliders)
        {
            cWriteData += colliderIt.def.storage.lenght;
        };

        // Collider storage lengths join mesh memory as the geometry total that the streaming
        // decision below weighs.
        metrixSize = metrixSize + cWriteData;

        // Избыток отдаем на кеш
        {
            strategy_min_mem += lightMaterialSize + materialSize;
            if (strategy_min_mem > strategy_max_mem) strategy_min_mem = strategy_max_mem - 10 * 1024 * 1024;
        }

        // The branches below only OR streaming flags onto this base value, so a scene that fits
        // keeps it unchanged.
        strategy = Strategy.LoadAll;
        if (strategy_min_mem + textSize + ligtsSize + metrixSize > strategy_max_mem) 
        {
            // Нужно выбрать, что оставить, а что не грузить.
            if (strategy_min_mem >= strategy_max_mem) 
            {
                // Памяти совсем нет
                strategy |= Strategy.NoTextures
                        | Strategy.NoLightMaps
                        | Strategy.StreamFrustum;
            }
            else
            {
                // Проверим, что нужно и что есть
                long freeMemory = strategy_max_mem - strategy_min_mem;

                // Проверяем, достаточно ли память для метрики?
                long useForMetrix = freeMemory / 2;
                // Example: max 500 MB and min 200 MB leave 300 MB, split 150/150; if textures and
                // lightmaps need only 100 MB, they get 100 MB and geometry gets 200 MB.
                long useForTextures_LM = freeMemory / 2;
                if (useForTextures_LM > textSize + ligtsSize) {
                    useForTextures_LM = textSize + ligtsSize;
                    useForMetrix = freeMemory - useForTextures_LM;
                }

                // With 200 MB for geometry, a need of 1000 MB (more than four times the share)
                // sets StreamFrustum, and a need of 600 MB sets StreamArea. A need of 200 MB or
                // less leaves geometry unstreamed and hands the rest to images.
                if (useForMetrix < metrixSize)
                {
                    // Нужно обрезать метрику.
                    if (useForMetrix < metrixSize / 4)
                    {
                        // Нужно больше, чем в четыре раза - отберем AREA
                        strategy |= Strategy.StreamFrustum;
                    }
                    else
                    {
                        // Оставим Area, но не его, но отберем полностью FRUST - подтягиваются только возле камеры
                        strategy |= Strategy.StreamArea;
                    }
                }
                else
                {
                    // Метрики хватает
                    useForMetrix = metrixSize;
                    useForTextures_LM = freeMemory - useForMetrix;
                }

                // Images are streamed whenever their share falls short of the full texture plus
                // lightmap size; both flags are set together here, but strategyUpdate relaxes them
                // one at a time.
                if (useForTextures_LM < textSize + ligtsSize)
                {
                    // Пробуем подгружать
                    strategy |= Strategy.StreamTextures
                            |Strategy.StreamLightMaps;
                }
            }
        }

        // The floor is added on top of any current usage already recorded, so the total includes
        // the reserved baseline.
        strategy_cur_mem += strategy_min_mem;

        strategyComputeRedGreenMem();
    }

    /// <summary>
    /// Runs once per tick: it adds the change in cache sizes to the current usage, updates the
    /// average, then moves at most one step along the streaming ladder. Above red it tightens in
    /// the order StreamArea, StreamFrustum (replacing Area), StreamLightMaps, StreamTextures, and
    /// below green it relaxes in reverse. Between green and red nothing changes, which gives
    /// hysteresis.
    /// </summary>
    private void strategyUpdate() 
    {
        strategy_cur_tick += 1;

        long cTextureCacheSize = aux.TextureCache.MemoryUsage();
        // Only the difference since the last tick is added, so strategy_cur_mem follows cache
        // growth and shrinkage without counting the cache twice; for example, 40 MB last tick and
        // 55 MB now add 15 MB.
        long textureCacheAdd = cTextureCacheSize - strategy_cur_mem_texture_cache;
        strategy_cur_mem_texture_cache = cTextureCacheSize;
        strategy_cur_mem += textureCacheAdd;

        long cTilesCacheSize = TilesTextureCache.MemUsed;
        long tilesCacheAdd = cTilesCacheSize - strategy_cur_mem_tiles_cache;
        strategy_cur_mem_tiles_cache = cTilesCacheSize;
        strategy_cur_mem += tilesCacheAdd;

        strategyCheckAppMem();

        // Sort-memory mode is on only while geometry is streamed and usage is above red. In that
        // mode the thread routines queue every visible item instead of only LOD changes.
        strategyIsSortMemory = (((strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) != 0) && strategy_cur_mem > strategy_red_mem);

        bool needChange = false;
        Strategy change = Strategy.LoadAll;
            if (strategy_cur_mem > strategy_red_mem)
            { 
                // Когда выше красной зоны - выгружаем.
                if (strategy_cur_tick - strategy_changes_tick < 100 && strategy_changes_tick != 0) return;

                if ((strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) == 0) 
                {
                    strategy |= Strategy.StreamArea;
                    change |= Strategy.StreamArea;
                    needChange = true;
                }
                else if ((strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) == Strategy.StreamArea) 
                {
                    // Когда усеченный фрустум внутри фрустума, то в нем оставляем только снаружи усеченного фрустума.
                    strategy |= Strategy.StreamFrustum;
                    strategy &= ~Strategy.StreamArea;
                    change |= Strategy.StreamFrustum | Strategy.StreamArea;
                    needChange = true;
                }
                else if ((strategy & (Strategy.NoLightMaps | Strategy.StreamLightMaps)) == 0) 
                {
                    strategy |= Strategy.StreamLightMaps;
                    change |= Strategy.StreamLightMaps;
                    needChange = true;
                }
                else if ((strategy & (Strategy.NoTextures | Strategy.StreamTextures)) == 0) 
                {
                    strategy |= Strategy.StreamTextures;
                    change |= Strategy.StreamTextures;
                    needChange = true;
                }
            }
            else if (strategy_cur_mem < strategy_green_mem)
            {
                // Когда ниже зеленой - загружаем.
                if (strategy_cur_tick - strategy_changes_tick < 100) return;

                // Relaxing also waits 100 ticks since the last change, and a zero change tick is
                // not exempted here. Only a plain StreamTextures setting is cleared; when
                // NoTextures is also set, the combination does not match and textures stay off.
                if ((strategy & (Strategy.NoTextures | Strategy.StreamTextures)) == Strategy.StreamTextures) 
                {
                    strategy &= ~Strategy.StreamTextures;
                    change |= Strategy.StreamTextures;
                    needChange = true;
                }
                else if ((strategy & (Strategy.NoLightMaps | Strategy.StreamLightMaps)) == Strategy.StreamLightMaps) 
                {
                    strategy &= ~Strategy.StreamLightMaps;
                    change |= Strategy.StreamLightMaps;
                    needChange = true;
                }
                else if ((strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) == Strategy.StreamFrustum) 
                {
                    strategy |= Strategy.StreamArea;
                    strategy &= ~Strategy.StreamFrustum;
                    change |= Strategy.StreamFrustum | Strategy.StreamArea;
                    needChange = true;
                }
                else if ((strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) == Strategy.StreamArea) 
                {
                    strategy &= ~Strategy.StreamArea;
                    change |= Strategy.StreamArea;
                    needChange = true;
                }
            }


        // strategy_thread_changes holds only the flags touched by this step, not the whole
        // strategy.
        if (needChange) 
        {
            strategy_changes_tick = strategy_cur_tick;
            strategy_thread_changes = change;

            // When a geometry streaming mode changed and is still active, and fileMap is not in
            // use, every collider is asked to drop its unused data immediately.
            if ((change & (Strategy.StreamFrustum | Strategy.StreamArea)) != 0 &&
                (strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) != 0 &&
                !fileMap.isUsed) 
            {
                // BVH have not been loaded
                // Remove objects. And when it needed - thread load again
                foreach (var collider in colliders)
                    collider.RemoveUnUsed(this);
            }

            // Recomputed because the flags may have changed in this tick, so sort-memory mode
            // matches the new strategy.
            strategyIsSortMemory = (((strategy & (Strategy.StreamFrustum | Strategy.StreamArea)) != 0) && strategy_cur_mem > strategy_red_mem);
        } 
    }
    #endregion

    #region Useful routines

    static SupportedTextureFormat supportedTextureFormat
    {
        get
        {
            // UNKNOWN marks the format as not yet queried; the native query and the log line run
            // once, and the cached static value is returned afterwards.
            if (_supportedTextureFormat == SupportedTextureFormat.UNKNOWN)
            {
                _supportedTextureFormat = SceneBuilder_GetSupportedTextureFormat();

                DebugConsole.Log("SupportedTextureFormat: {0}", _supportedTextureFormat.ToString());
            }

            return _supportedTextureFormat;
        }
    }

    /// <summary>
    /// Maps the supported compression family to the native format requested for textures: PVRTC to
    /// PVRTC_4bpp_RGBA, DXT to DXT5_RGBA, and anything else to RGB_RGBA.
    /// </summary>
    public static NativeTextureFormat GetNativeTextureFormat()
    {
        switch (supportedTextureFormat)
        {
            case SupportedTextureFormat.PVRTC:
                return NativeTextureFormat.PVRTC_4bpp_RGBA;

            case SupportedTextureFormat.DXT:
                return NativeTextureFormat.DXT5_RGBA;

            default:
                return NativeTextureFormat.RGB_RGBA;
        }
    }

    Camera getMainCamera()
    {
        return UnityHelpers.Camera3d;
    }

    Transform cameraTransform
    {
        get
        {
            // The transform is cached once found; while no 3D camera exists the cache stays null
            // and the lookup repeats on every access.
            if (_cameraTransform != null) return _cameraTransform;
            _cameraTransform = UnityHelpers.Camera3d != null ? UnityHelpers.Camera3d.transform : null;
            return _cameraTransform;
        }
    }

    PlanarReflection getWaterReflection() 
    {		    
		Type type = typeof(PlanarReflection);
		return UnityEngine.Object.FindObjectOfType(type) as PlanarReflection;
    }
    
    WaterBase getWaterBase() 
    {
        Type type = typeof(WaterBase);
		return UnityEngine.Object.FindObjectOfType(type) as WaterBase;
    }

    /// <summary>
    /// Looks the sun object up by name on every access and creates it with a Light component under
    /// the scene root when it is absent. An existing object without a Light yields null, which
    /// applyEnvironment checks for.
    /// </summary>
    private Light Sun {
        get {
            GameObject go = GameObject.Find(sunName);
            if (go == null) {
                go = new GameObject(sunName, typeof(Light));
                go.transform.parent = Scene.vimRoot.transform;
            }

            return go.GetComponent<Light>();
        }
    }

    // Type for skybox: 0, 1, 4, 5 
    private void applyEnvironment(vib.Project project) 
    {
        vim.EnvironmentDef env = sceneDef.environment;

        // isValidSkyBox also loads each face texture, so the instance fields read below are
        // populated only after it returns true. The env indices are remapped so that front, back,
        // up, down, right and left use positions 4, 5, 2, 3, 0 and 1.
        if (isValidSkyBox(env.skyBoxTextures_index)) {
            Texture2D tex0 = textures[env.skyBoxTextures_index[4]].instance;
            Texture2D tex1 = textures[env.skyBoxTextures_index[5]].instance;
            Texture2D tex2 = textures[env.skyBoxTextures_index[2]].instance;
            Texture2D tex3 = textures[env.skyBoxTextures_index[3]].instance;
            Texture2D tex4 = textures[env.skyBoxTextures_index[1]].instance;
            Texture2D tex5 = textures[env.skyBoxTextures_index[0]].instance;
            applySkyBox(new Texture2D[] { tex0, tex1, tex2, tex3, tex5, tex4 });
        } else {
            DebugConsole.LogError("SceneBuilder: Invalid textures for skybox");
        }

        // A watermark index outside the texture list removes any existing watermark; a valid one
        // is placed only if its texture loads.
        if (env.watermarkTexture_index >= 0 && env.watermarkTexture_index < textures.Count) {
            TextureMem textureMem = textures[env.watermarkTexture_index];
            textureMem.isLightMap = true;
            if (textureMem.LoadAndCreate()) {
                aux.Singleton<Watermark>.Instance.PlaceWatermark(textureMem.instance);
            }
        } else {
            aux.Singleton<Watermark>.Instance.RemoveWatermark();
        }

        Vector3 home_pos = new Vector3(0.0f, 0.0f, 0.0f);
        Vector3 home_forward = new Vector3(1.0f, 0.0f, 0.0f);
        Vector3 home_up = new Vector3(0.0f, 1.0f, 0.0f);
        // Defaults are the origin looking along +X with +Y up. If reading the stored viewpoint
        // throws, the exception is logged, and any fields already assigned from it are kept while
        // the rest stay at their defaults.
        var def_home_viewPoint = project.Prj4_HomeViewPoint;
        if (def_home_viewPoint != null) {
            try {
                vim.CameraTransform camera = def_home_viewPoint.sViewPoint.camera;
                home_pos = camera.position.toUnity2();
                home_forward = camera.forward.toUnity2();
                home_up = camera.up.toUnity2();
            } catch (System.Exception e) {
                Debug.LogException(e);
            }
        }

        // The camera is set first, and the same three vectors are then passed to the
        // camera-initialized notification.
        UnityHelpers.SetCameraTransformation(home_pos, home_forward, home_up);
        UnityHelpers.FierOnCameraWasInitialized(home_pos, home_forward, home_up);

        {
            Light sun = Sun;
            if (sun == null) {
                DebugConsole.LogWarning("SceneBuilder: Can't find/create sun light!");
                // Returning here also skips the sketch effect setup at the end.
                return;
            }

            Scene.vimRoot.LightingType = (vib.description.Environment.LightingType)env.type;
            // The full lighting type turns sun shadows off, and any other type uses soft shadows;
            // the matching lightingType string is stored alongside.
            sun.shadows = (env.type == vim.EnvironmentDef.LightingType.full) ? LightShadows.None : LightShadows.Soft;
            lightingType = (env.type == vim.EnvironmentDef.LightingType.full) ? "FullLight" : "Ambient";
            sun.type = LightType.Directional;

            // Sun direction, color, brightness and ambient level are computed from latitude, date,
            // time of day and scene rotation. Intensity is half the computed brightness, and the
            // stored direction is normalized for later use.
            weather.Sun sun_pos = new weather.Sun(env.latitude, env.month, env.day, env.hour, env.minutes, env.rotation);
            sun.color = sun_pos.Color;
            sun.intensity = sun_pos.Bright * 0.5f;
            sun.transform.rotation = Quaternion.LookRotation(sun_pos.FromSun);
            envFromSun = sun_pos.FromSun;
            envFromSun.Normalize();
            RenderSettings.ambientLight = Color.white * sun_pos.Ambient;
        }

        tryStartSketch(project);
    }

    /// <summary>
    /// Requires exactly six indices, one per cube face, and returns false on the first index that
    /// is out of range or fails to load; faces checked before that stay loaded. Each loaded face is
    /// set to clamp wrapping to avoid seams at cube edges.
    /// </summary>
    private bool isValidSkyBox(List<int> sky_textures_index) 
    {
        if (sky_textures_index.Count != 6) return false;
        for (int i = 0; i < 6; i++) {
            int id = sky_textures_index[i];
            if (id < 0 || id >= textures.Count) return false;
            TextureMem textureMem = textures[id];
            if (!textureMem.LoadAndCreate()) return false;
            textureMem.instance.wrapMode = TextureWrapMode.Clamp;
        }

        return true;
    }

    /// <summary>
    /// The array order is front, back, up, down, right, left, matching the shader properties set
    /// below; fog is derived from the same array afterwards.
    /// </summary>
    private void applySkyBox(Texture2D[] textures) 
    {
        skyBoxMaterial = vib.MaterialBuilder.Instance.Build(vib.MaterialType.Skybox);
        skyBoxMaterial.SetTexture("_FrontTex", textures[0]);
        skyBoxMaterial.SetTexture("_BackTex", textures[1]);
        skyBoxMaterial.SetTexture("_UpTex", textures[2]);
        skyBoxMaterial.SetTexture("_DownTex", textures[3]);
        skyBoxMaterial.SetTexture("_RightTex", textures[4]);
        skyBoxMaterial.SetTexture("_LeftTex", textures[5]);

        RenderSettings.skybox = skyBoxMaterial;
        applyFog(textures);
    }

    /// <summary>
    /// Averages the middle pixel row of the four side faces (front, back, right, left) and uses the
    /// mean as the fog color. For a face 4 pixels wide, the row starts at offset (height/2)*4, and
    /// its four colors are summed and divided by 4 before being added to the total.
    /// </summary>
    private void applyFog(Texture2D[] textures) 
    {
        // Предположительно, цвет тумана можно получить из среднего цвета горизонта
        int[] index = { 0, 1, 4, 5 };
        Color avg = new Color(0f, 0f, 0f, 0f);
        for (int i = 0; i < index.Length; ++i) 
        {
            if (textures[index[i]] == null) continue;
            // GetPixels needs the texture to be readable on the CPU.
            Color[] pixels = textures[index[i]].GetPixels();
            Color mid = new Color(0f, 0f, 0f, 0f);
            int offset = textures[index[i]].height / 2 * textures[index[i]].width;

            for (int j = 0; j < textures[index[i]].width; ++j) {
                mid += pixels[offset + j];
            }

            mid /= (float)textures[index[i]].width;
            avg += mid;
        }

        avg /= (float)index.Length;
        RenderSettings.fogColor = avg;
    }

    /// <summary>
    /// Detaches and destroys the skybox material, then releases every use of each face texture by
    /// calling UnUse until Used reports false. Returns early when no skybox material exists, so
    /// textures are released only when one was built.
    /// </summary>
    private void deleteSkyBox(List<int> sky_textures_index) 
    {
        if (skyBoxMaterial == null) return;
        if (RenderSettings.skybox == skyBoxMaterial) RenderSettings.skybox = null;
        skyBoxMaterial.SetTexture("_FrontTex", null);
        skyBoxMaterial.SetTexture("_BackTex", null);
        skyBoxMaterial.SetTexture("_UpTex", null);
        skyBoxMaterial.SetTexture("_DownTex", null);
        skyBoxMaterial.SetTexture("_RightTex", null);
        skyBoxMaterial.SetTexture("_LeftTex", null);
        GameObject.Destroy(skyBoxMaterial);
        skyBoxMaterial = null;

        // The index list must hold at least six entries; ids outside the texture list are skipped.
        for (int i = 0; i < 6; i++) {
            int id = sky_textures_index[i];
            if (id < 0 || id >= textures.Count) continue;
            TextureMem textureMem = textures[id];
            while (textureMem.Used()) textureMem.UnUse();
        }
    }
    

    /// <summary>
    /// Enables the edge-detect effect exactly when sketchMode is on, with thick lines selecting
    /// RobertsCrossDepthNormals and thin lines TriangleDepthNormals. Requires the main camera and
    /// its EffectsService to exist; only the edge-detect component is null-checked.
    /// </summary>
    private void tryStartSketch(vib.Project project)
    {
        vim.EnvironmentDef env = sceneDef.environment;
        Camera camera = getMainCamera();

        EffectsService effect = camera.GetComponent<EffectsService>();
        if (effect.EdgeDetectEffectNormalsComponent != null)
        {
            effect.EdgeDetectEffectNormalsComponent.enabled = env.sketchMode;

            if (env.sketchMode)
            {
                effect.EdgeDetectEffectNormalsComponent.mode = env.sketchThickLine
                    ? EdgeDetectMode.RobertsCrossDepthNormals
                    : EdgeDetectMode.TriangleDepthNormals;
            }
        }
    }

    private void stopSketch() 
    {
        Camera camera = getMainCamera();
        if (camera != null) {
            EffectsService effect = camera.GetComponent<EffectsService>();
            if (effect != null && effect.EdgeDetectEffectNormalsComponent != null) {
                effect.EdgeDetectEffectNormalsComponent.enabled = false;
            }
        }
    }

    /// <summary>
    /// Returns null while no objects tree has been loaded.
    /// </summary>
    public QuantizedBvh GetBvhObjects() 
    {
        return bvhObjects;
    }

    #endregion
    
    #region Computer intensive routines that runs in thread

    /// <summary>
    /// Pins the argument object so the native request receives a stable address, and frees the pin
    /// as soon as the request call returns, so that address is valid only during the call.
    /// </summary>
    void threadAddForLoadNativeTexture(TextureMem textureMem) 
    {
        var args = new CreateTextureArgs { buf = textureMem.buffer };
        GCHandle handle = GCHandle.Alloc(args, GCHandleType.Pinned);
        SceneBuilder_RequestDXTTexture(textureMem.indx, handle.AddrOfPinnedObject());
        handle.Free();
    }

    /// <summary>
    /// Polls the native loader until it reports no pending work. WAIT sleeps 5 ms and retries; OK
    /// stores the returned native pointer on the texture or flags the texture with an error; any
    /// other answer reports an error and stops. Errors are posted through
    /// UnityDispatcher.BeginInvoke rather than raised on this thread, and clearing threadRun ends
    /// the loop before the next poll.
    /// </summary>
    void threadWaitLoadingNativeTextures(SceneBuilder2 SB) 
    {
        int indexTexture = 0;
        IntPtr texturePtr = IntPtr.Zero;
        int errorCode = 0;
        while (true) 
        {
            var res = new AnsferNativeTexture();
            if (!threadRun) return;
            res = SceneBuilder_GetAnsferDXTTexture(ref indexTexture, ref texturePtr, ref errorCode);
            switch (res) 
            {
                case AnsferNativeTexture.EMPTY:
                    return;

                case AnsferNativeTexture.WAIT:
                    Thread.Sleep(5);
                    break;

                case AnsferNativeTexture.OK: 
                {
                    TextureMem textureMem = textures[indexTexture];
                
                    if (errorCode != 0) 
                    {
                        textureMem.error = true;
                        // The code is copied to a local because the lambda runs later, while
                        // errorCode is overwritten by the next poll.
                        int _errorCode = errorCode;
                        UnityDispatcher.BeginInvoke(() => {
                            SB.OnRequestSceneError("Load Texture " + (textureMem.def.original != null ? textureMem.def.original : "empty"), new Exception(String.Format("Error {0}", _errorCode)));                                        
                        });
                    }
                    else
                    {    
                        textureMem.native = texturePtr;
                    }                         
                    break;
                }            

                default:
                    UnityDispatcher.BeginInvoke(() => {                                        
                        SB.OnRequestSceneError("Load Texture", new Exception(String.Format("Unknown provider ret value = {0}", (int)errorCode)));                                        
                    });
                    return;
            }
        }
    }

    /// <summary>
    /// Returns null when def is null, is not in BVH format, or loading fails. With 4-byte pointers
    /// and a shared file, the header is read here and the nodes are read natively into a pinned
    /// array; otherwise the blob entry is opened and DeSerialize reads it. Everything runs under
    /// storage.UpdateMonitor, so the reads are serialized with other holders of that lock.
    /// </summary>
    private QuantizedBvh threadLoadTree(TreeDef def) 
    {        
        if (def != null && def.format == TreeDef.Format.BVH) 
        {
            try 
            {
                lock (storage.UpdateMonitor) 
                {
                    string path;
                    long treeOfsset;
                    if (SceneBuilder_PtrSize() == 4 && getSharedFile(this, def.storage.blob_index, -1, out path, out treeOfsset)) 
                    {
                        QuantizedBvh m_quantizedBvh = new QuantizedBvh();

                        long offsetWriteData = treeOfsset + def.storage.offset;
                        sharedFileStream.Position = offsetWriteData;
                        using (BinaryReaderNoClose reader = new BinaryReaderNoClose(sharedFileStream))
                        {
                            m_quantizedBvh.m_bvhAabbMin = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                            m_quantizedBvh.m_bvhAabbMax = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                            m_quantizedBvh.m_bvhQuantization = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                            m_quantizedBvh.m_curNodeIndex = reader.ReadInt32();

                            // The header holds three Vector3 values (36 bytes) and an int32, 40
                            // bytes in all, and each node takes 16 bytes. For example, a 200-byte
                            // entry leaves 160 bytes, so m_curNodeIndex may be at most 9 (ten
                            // nodes).
                            int tail = (int)def.storage.lenght - 40;
                            if (m_quantizedBvh.m_curNodeIndex < 0 || (m_quantizedBvh.m_curNodeIndex + 1) * (16) > tail) 
                            {
                                throw new Exception("Error data of QuantizedBvh");
                            }
                            // m_curNodeIndex is the last node index, so the array holds
                            // m_curNodeIndex + 1 nodes.
                            m_quantizedBvh.m_quantizedContiguousNodes = new QuantizedBvh.Node[m_quantizedBvh.m_curNodeIndex + 1];
                        }

                        System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(new LoadBvhNodesArgs { nodes = m_quantizedBvh.m_quantizedContiguousNodes }, GCHandleType.Pinned);

                        //--- warning!  этот метод портит состояние sharedFileStream, в том числе и положение клиентского файла, добавляя сдвиг в блоке с нодами
                        //отсюда и проблема с чтением из архива                        
                        bool suc = SceneBuilder_LoadBvhNodes(sharedFileStream.Handle, sharedFileStream.Position, (int)(def.storage.lenght - (sharedFileStream.Position - offsetWriteData)), handle.AddrOfPinnedObject());
                        
                        // The pin is released once the native read returns; a false result becomes
                        // an exception that the catch below logs before returning null.
                        handle.Free();
                        
                        if (!suc) throw new Exception(string.Format("Error reading QuantizedBvh from file {0}", path));

                        return m_quantizedBvh;
                    }
                    else 
                    {
                        Stream szStream = storage.OpenEntry(getBlobPath(def.storage.blob_index));
                        try
                        {
                            szStream.Position = def.storage.offset;
                            BinaryReader reader = new BinaryReader(szStream);

                            QuantizedBvh quantizedBvh = new QuantizedBvh();
                            quantizedBvh.DeSerialize(reader, (int)def.storage.lenght);
                            return quantizedBvh;
                        }
                        finally {
                            // The stream is disposed even when DeSerialize throws.
                            if (szStream != null) szStream.Dispose();
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                DebugConsole.LogError("SceneBuilder thread load tree error: {0}", e.ToString());
                return null;
            }
        }

        return null;
    }
    
    /// <summary>
    /// Does nothing when no objects tree was loaded; otherwise every reported node goes to
    /// threadBvhCallbackObjects.
    /// </summary>
    void threadScanObjects() 
    {
        if (bvhObjects == null) return;
        bvhObjects.reportNodex(threadBvhCallbackObjects);                        
    }

    void threadScanObjectsCollider()
    {
        if (bvhColliders == null) return;
        bvhColliders.reportNodex(threadBvhCallbackColliders);
    }

    /// <summary>
    /// Creates the priority list, with capacity for the larger of the object and collider lists,
    /// and a fresh visibility map. It loads each BVH tree only if that tree is not already loaded,
    /// then walks both trees. An exception is logged and skips the remaining steps.
    /// </summary>
    void threadStep0() 
    {
        priorityList = new List<ObjectBaseMem>(Math.Max(objectsList.Count, objectsColliderList.Count));
        visibleMap = new HashMapExt();

        try {
            if (bvhObjects == null) bvhObjects = threadLoadTree(storage.sceneDef.tree_objects);
            if (bvhColliders == null) bvhColliders = threadLoadTree(storage.sceneDef.tree_colliders);

            threadScanObjects();
            threadScanObjectsCollider();
        }
        catch (Exception e) {
            DebugConsole.Log("SceneBuilder thread step0: {0}", e.ToString());
        }
    }

    /// <summary>
    /// Decodes the index as subPart in the high 16 bits and triangleIndex in the low bits; for
    /// example, subPart 2 and triangleIndex 5 give 131077. Indices outside the collider list are
    /// ignored.
    /// </summary>
    void threadBvhCallbackColliderFrustum(int subPart, int triangleIndex)
    {
        int indexObj = subPart << 16 | triangleIndex;
        if (indexObj < 0 || indexObj >= objectsColliderList.Count)
        {
            return;
        }

        var objMem = objectsColliderList[indexObj];
        if (!objMem.error)
        {
            threadProcColliderItem(objMem);               
        }        
    }

    /// <summary>
    /// Handles a collider at most once per strategy tick. Colliders stamped within the batch window
    /// from thread_minTick to thread_tick are left alone, and are re-queued only in sort-memory
    /// mode when loaded.
    /// </summary>
    void threadProcColliderItem(ObjectColliderMem obj)
    {
        if (obj.strategy_tick == strategy_cur_tick) return;
        obj.strategy_tick = strategy_cur_tick;

        int tick = obj.lastTick;

        if (thread_minTick <= tick && tick <= thread_tick)
        { // Это объекты из пакета, начатого на прошлом тике
          // Считаем, что это порция объектов для завершения, оставим
            if (strategyIsSortMemory && obj.currentLod >= 0) priorityList.Add(obj);
            return;
        }

        int newLOD = -1; // Если коллайдер виден, то всегда берем lod0
        float dist2 = (thread_camPos - obj.pos).sqrMagnitude;
        // LOD 0 is chosen when the squared distance minus the squared radius is below the squared
        // maximum distance; for example, dist2 400, radius2 100 and maxDistance2 250 give 300, so
        // the collider stays at -1.
        if (dist2 - obj.radius2 < thread_maxDistance2)
        {
            newLOD = 0;
        }

        // A larger radius gives a smaller value; in orthographic view distance is ignored and only
        // 1/radius2 is used.
        if (thread_cameraOrtho)
        {
            obj.distanceToCamera = 1 / obj.radius2;
        }
        else
        {
            obj.distanceToCamera = dist2 / obj.radius2;
        }
        
        // In sort-memory mode every visible collider is queued so priorityList can be ranked as a
        // whole, and loaded ones now out of range are removed. Otherwise only LOD changes are
        // queued or removed, and an unchanged collider is stamped with the current thread tick.
        if (strategyIsSortMemory)
        {
            if (newLOD >= 0)
            {
                priorityList.Add(obj);
            } 
            else 
            {
                if (obj.currentLod >= 0) threadRemove(obj);
            }
        }
        else if (newLOD != obj.currentLod)
        {
            if (newLOD >= 0) 
            {
                priorityList.Add(obj);
            } 
            else 
            {
                threadRemove(obj);
            }
        }
        else
        {
            obj.lastTick = thread_tick;
        }
    }

    /// <summary>
    /// Only a loaded collider (LOD 0 or above) releases its collider data and leaves visibleMap, so
    /// calling this for an unloaded one has no effect.
    /// </summary>
    void threadRemove(ObjectColliderMem obj)
    {
        if (obj.currentLod >= 0)
        {
            obj.currentLod = -1;
            obj.colliderMem.UnUse(this);
            visibleMap.remove(obj);
        }
    }

    /// <summary>
    /// Uses the same index decoding as the collider callback, applied to objectsList; objects
    /// flagged with an error are skipped and the rest go to threadProcItem.
    /// </summary>
    void threadBvhCallbackFrustum(int subPart, int triangleIndex)
    {
        int indexObj = subPart << 16 | triangleIndex;
        if (indexObj < 0 || indexObj >= objectsList.Count) 
        {
            return;
        }
                
        var objMem = objectsList[indexObj];
        if (!objMem.error) 
        {
            threadProcItem(objMem);               
        }
    }

    #endregion
}
