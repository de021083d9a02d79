/*
 * Spawns VolumeGrass objects over meshes whose material is one of three grass types, choosing the
 * small, normal or big prefab by type. Two paths feed it. On scene load, every MeshRenderer is
 * scanned and grass is built from its MeshFilter. SceneBuilder2's mesh events create grass per
 * mesh and record it in grassMeshes, so a mesh gets at most one grass object and loses it when the
 * mesh is destroyed. All grass is parented under a "Grass" object beneath Scene.vimRoot, and the
 * map is cleared when a scene closes.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using aux;
using vib.description;
using vim;
using Color = UnityEngine.Color;
using Material = vib.description.Material;
using Mesh = UnityEngine.Mesh;
using Vector3 = UnityEngine.Vector3;

namespace Effects
{
  public class GrassManager : MonoBehaviour
  {
    public GameObject grassSmallPrefab;
    public GameObject grassNormalPrefab;
    public GameObject grassBigPrefab;

    /// <summary>
    /// Fallback colour, about (0.30, 0.37, 0.22) as floats.
    /// </summary>
    private Color defaultGrassColor = new Color32(77, 94, 57, 255);

    private IDictionary<Mesh, VolumeGrass> grassMeshes;


    /// <summary>
    /// Returns null for any non-grass type, and callers treat null as skip.
    /// </summary>
    private GameObject DeteminePrefab(Material.MaterialType materialType)
    {
      GameObject prefab = materialType == Material.MaterialType.Grass_normal_0 ? grassNormalPrefab
        : materialType == Material.MaterialType.Grass_big_0 ? grassBigPrefab
          : materialType == Material.MaterialType.Grass_small_0 ? grassSmallPrefab
            : null;

      return prefab;
    }

    private GameObject DeteminePrefab(MaterialDef.MaterialType materialType)
    {
      GameObject prefab = materialType == MaterialDef.MaterialType.Grass_normal_0 ? grassNormalPrefab
        : materialType == MaterialDef.MaterialType.Grass_big_0 ? grassBigPrefab
          : materialType == MaterialDef.MaterialType.Grass_small_0 ? grassSmallPrefab
            : null;

      return prefab;
    }

    void Awake()
    {
      // Disable grass effect for touch platforms
      enabled &= !TouchInput.TouchablePlatform;

      // The component is also disabled when any prefab is missing. A component disabled in Awake
      // gets no OnEnable or Start, so no handlers are attached.
      enabled &= grassSmallPrefab != null && grassNormalPrefab != null && grassBigPrefab != null;
    }


    // Use this for initialization
    void Start()
    {
      grassMeshes = new Dictionary<Mesh, VolumeGrass>();

      Singleton<SceneLoader>.Instance.SceneClosed += delegate(string name)
      {
        grassMeshes.Clear();
      };
    }

    private void OnEnable()
    {
      if (Singleton<SceneLoader>.Instance != null)
      {
        Singleton<SceneLoader>.Instance.SceneLoaded += AnalizeScene;
      }

      SceneBuilder2.ObjectUpdatedByUnityMesh += RegisterMesh;
      SceneBuilder2.UnityMeshDestroyed += UnRegisterMesh;
    }

    private void OnDisable()
    {
      if (Singleton<SceneLoader>.Instance != null)
      {
        Singleton<SceneLoader>.Instance.SceneLoaded -= AnalizeScene;
      }

      SceneBuilder2.ObjectUpdatedByUnityMesh -= RegisterMesh;
      SceneBuilder2.UnityMeshDestroyed -= UnRegisterMesh;
    }

    private void AnalizeScene(string sceneName)
    {
      foreach (MeshRenderer mr in Object.FindObjectsOfType(typeof(MeshRenderer)))
      {
        // The material index doubles as the submesh index passed to BuildMesh.
        for (int nIndex = 0; nIndex < mr.materials.Length; nIndex++)
        {
          UnityEngine.Material mat = mr.materials[nIndex];

          Material.MaterialType materialType = mat.getMaterialType<Material.MaterialType>();

          GameObject grass_prefab = DeteminePrefab(materialType);

          if (grass_prefab == null)
          {
            continue;
          }

          // The MeshFilter may sit on a child; renderers without one are skipped.
          MeshFilter mf = mr.GetComponentInChildren<MeshFilter>();
          if (mf == null)
          {
            continue;
          }

          CreateGrassObjects(grass_prefab, mat, nIndex, mf);
        }
      }
    }

    private void CreateGrassObjects(GameObject grass_prefab, UnityEngine.Material mat, int nIndex, MeshFilter mf)
    {
      GameObject Igrass = UnityEngine.Object.Instantiate(grass_prefab);

      if (Igrass == null)
      {
        return;
      }

      VolumeGrass grass = Igrass.GetComponent<VolumeGrass>();
      if (grass == null)
      {
        Debug.Log("Can't Igrass.GetComponent<VolumeGrass>()");
        return;
      }

      Color grassColor = mat.color;

      Texture2D tex = mat.mainTexture as Texture2D;
      // Texture tinting happens only when SceneBuilder2 has no instance. Otherwise, or without a
      // Texture2D, the default colour replaces the material colour entirely.
      if (tex != null && SceneBuilder2.Instance == null)
      {
        try
        {
          // The last mip level is the smallest, so its first pixel approximates the texture's
          // average colour. For example, a white material times a mip pixel of (0.3, 0.4, 0.2)
          // gives (0.3, 0.4, 0.2). If reading fails, the untinted material colour is kept.
          int miplevel = tex.mipmapCount - 1;
          Color[] texMap = tex.GetPixels(miplevel);
          grassColor *= texMap[0];
        }
        catch (System.Exception e)
        {
          DebugConsole.LogError("{0}", new object[] { e });
        }
      }
      else
      {
        grassColor = defaultGrassColor;
      }

      grass.test_mesh = mf;
      grass.BuildMesh(mf, nIndex, grassColor);
      // If GrassParent is null, this grass stays at the scene root, whereas GenerateGrass discards
      // grass in that case.
      grass.transform.parent = GrassParent;
    }

    private Transform _grassParent;
    /// <summary>
    /// Cached after the first success; Unity's overloaded null check rebuilds the cache if the
    /// object was destroyed. Returns null while Scene.vimRoot is missing, and reuses an existing
    /// "Grass" object found by name before creating a new one.
    /// </summary>
    private Transform GrassParent
    {
      get
      {
        if (_grassParent != null)
        {
          return _grassParent;
        }

        Scene scene = Scene.vimRoot;

        if (scene == null)
        {
          return _grassParent;
        }

        GameObject grassParent = GameObject.Find("Grass");

        if (grassParent == null)
        {
          grassParent = new GameObject("Grass");
        }

        grassParent.transform.parent = scene.gameObject.transform;
        _grassParent = grassParent.transform;
        return _grassParent;
      }
    }

    private void RegisterMesh(
      ObjectDef objectDefinition,
      Mesh mesh,
      MaterialDef[] materialDefinitions,
      TextureDef[] textureDefinitions)
    {
      if (mesh == null || objectDefinition == null || materialDefinitions == null || materialDefinitions.Length <= 0)
      {
        return;
      }

      // A mesh that already has grass is left alone, which keeps one entry per mesh.
      if (grassMeshes.ContainsKey(mesh))
      {
        return;
      }

      // The first material index that yields grass wins and the loop breaks. Exceptions are logged
      // per index, so later materials are still tried.
      for(int i=0; i< materialDefinitions.Length; ++i)
      {
        try
        {
          MaterialDef.MaterialType materialType = materialDefinitions[i].materialType;
          GameObject prefab = DeteminePrefab(materialType);

          if (prefab == null)
          {
            continue;
          }

          Vector3 position = objectDefinition.position.toUnity2();
          Quaternion rotation = objectDefinition.rotation.toUnity2();
          Vector3 scale = objectDefinition.scale.toUnity2();

          // The texture colour is used only if an entry exists at the same index. A colour with
          // grayscale near zero, such as black (0, 0, 0), is replaced by the default.
          Color grassColor = textureDefinitions.Length > i && textureDefinitions[i] != null
            ? textureDefinitions[i].color.toUnity2() : defaultGrassColor;

          if (Mathf.Approximately(grassColor.grayscale, 0))
          {
            grassColor = defaultGrassColor;
          }

          VolumeGrass grassObject = GenerateGrass(prefab, grassColor, mesh, i, position, rotation, scale);

          if (grassObject == null)
          {
            continue;
          }

          grassMeshes.Add(mesh, grassObject);

          break;
        }
        catch (System.Exception e)
        {
          DebugConsole.LogError("{0}", new object[] { e });
        }
      }
    }

    private void UnRegisterMesh(Mesh mesh)
    {
      if (mesh == null)
      {
        return;
      }

      if (!grassMeshes.ContainsKey(mesh))
      {
        return;
      }

      if (grassMeshes[mesh].gameObject != null)
      {
        // Destroys the grass object immediately rather than at frame end, before the entry is
        // removed.
        Object.DestroyImmediate(grassMeshes[mesh].gameObject);
      }

      grassMeshes.Remove(mesh);
    }

    /// <summary>
    /// Returns null on bad input or on any failure during building or parenting. In those cases it
    /// destroys the half-built instance, so no orphan remains; a missing VolumeGrass component also
    /// ends in the catch.
    /// </summary>
    private VolumeGrass GenerateGrass(
      GameObject prefab,
      Color grassColor,
      Mesh mesh,
      int submeshIndex,
      Vector3 position,
      Quaternion rotation,
      Vector3 scale)
    {
      if (prefab == null || mesh == null || submeshIndex < 0)
      {
        return null;
      }

      GameObject grassObject = UnityEngine.Object.Instantiate(prefab);

      if (grassObject == null)
      {
        return null;
      }

      try
      {
        VolumeGrass grass = grassObject.GetComponent<VolumeGrass>();
        grass.BuildMesh(mesh, submeshIndex, grassColor, position, rotation, scale);

        Transform parent = GrassParent;

        if (parent == null)
        {
          // Throwing here sends a missing parent into the catch below.
          throw new System.ArgumentNullException("parent");
        }

        grass.transform.parent = parent;

        return grass;
      }
      catch
      {
        UnityEngine.Object.DestroyImmediate(grassObject);

        return null;
      }
    }
  }
}
