/*
 * Builds a reflection cubemap from the skybox's six face textures and publishes it as the global
 * shader texture _CubeGlass. It also switches a tracked set of materials between the Chrome and
 * Base types to turn glass reflection on or off. Materials join the list through the scene scan
 * run when loading finishes and through SceneBuilder2's material-created event. They leave it on
 * the material-destroyed event, and the whole list is cleared when a scene closes. After the map
 * is built, and whenever the GlassReflection setting changes, every tracked material is rebuilt
 * through vib.MaterialBuilder.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Collections;
using aux;
using Object = UnityEngine.Object;

public class GlassReflectionManager : MonoBehaviour
{
  private Cubemap cubemap;

  /// <summary>
  /// Can hold the same material twice; List.Remove drops only the first match.
  /// </summary>
  private IList<Material> reflectedMaterials = new List<Material>();

  /// <summary>
  /// Copies one skybox face into a cubemap face, optionally mirroring it; a missing face texture
  /// leaves that face untouched. The face must match the cubemap's edge length, because SetPixels
  /// takes the whole array.
  /// </summary>
  private void SetCubemapCol(Cubemap cubemap, CubemapFace face, string sName, bool flipU, bool flipV)
  {
    var tex = (Texture2D)RenderSettings.skybox.GetTexture(sName);

    if (tex == null)
    {
      return;
    }

    Color[] cols = tex.GetPixels();

    // Both flips together turn the face by 180 degrees: in a 4x4 texture, index 0 (u 0, v 0) swaps
    // with index 3*4+3 = 15, and looping over half the rows visits each pair once.
    if (flipU && flipV)
    {
      for (int u = 0; u < tex.width; u++)
      {
        for (int v = 0; v < tex.height / 2; v++)
        {
          int i1 = v * tex.width + u;
          int i2 = (tex.height - v - 1) * tex.width + (tex.width - u - 1);
          Color32 tempCol = cols[i2];
          cols[i2] = cols[i1];
          cols[i1] = tempCol;
        }
      }
    }
    else if (flipV)
    {
      // Swaps row v with row height-1-v, turning the face upside down.
      for (int u = 0; u < tex.width; u++)
      {
        for (int v = 0; v < tex.height / 2; v++)
        {
          int i1 = v * tex.width + u;
          int i2 = (tex.height - v - 1) * tex.width + u;
          Color32 tempCol = cols[i2];
          cols[i2] = cols[i1];
          cols[i1] = tempCol;
        }
      }
    }
    else if (flipU)
    {
      // Swaps column u with column width-1-u, mirroring the face left to right.
      for (int u = 0; u < tex.width / 2; u++)
      {
        for (int v = 0; v < tex.height; v++)
        {
          int i1 = v * tex.width + u;
          int i2 = v * tex.width + (tex.width - u - 1);
          Color32 tempCol = cols[i2];
          cols[i2] = cols[i1];
          cols[i1] = tempCol;
        }
      }
    }

    cubemap.SetPixels(cols, face);
  }

  void Start()
  {
    Singleton<SceneLoader>.Instance.SceneClosed += delegate(string name)
    {
      reflectedMaterials.Clear();
    };
  }


  private void OnEnable()
  {
    if (Singleton<SceneLoader>.Instance != null)
    {
      Singleton<SceneLoader>.Instance.SceneLoaded += EndLoad;
    }

    Singleton<SettingsService>.Instance.CurrentSettings.GlassReflectionChanged += ApplyGlassReflection;
    SceneBuilder2.UnityMaterialCreated += RegisterMaterial;
    SceneBuilder2.UnityMaterialDestroyed += UnRegisterMaterial;
  }

  private void OnDisable()
  {
    if (Singleton<SceneLoader>.Instance != null)
    {
      Singleton<SceneLoader>.Instance.SceneLoaded -= EndLoad;
    }

    Singleton<SettingsService>.Instance.CurrentSettings.GlassReflectionChanged -= ApplyGlassReflection;
    SceneBuilder2.UnityMaterialCreated -= RegisterMaterial;
    SceneBuilder2.UnityMaterialDestroyed -= UnRegisterMaterial;
  }

  private void RegisterMaterial(Material material)
  {
    if (material == null)
    {
      return;
    }

    try
    {
      vim.MaterialDef.MaterialType materialType = material.getMaterialType<vim.MaterialDef.MaterialType>();

      // Only Base and Chrome materials with _Emission below 1 are tracked, so emissive surfaces
      // keep their type.
      if (materialType == vim.MaterialDef.MaterialType.Base || materialType == vim.MaterialDef.MaterialType.Chrome)
      {
        float emission = material.GetFloat("_Emission");

        if (emission < 1f)
        {
          reflectedMaterials.Add(material);
        }
      }
    }
    catch (System.Exception e)
    {
      DebugConsole.LogError("{0}", new object[] { e });
    }
  }

  private void UnRegisterMaterial(Material material)
  {
    if (material == null)
    {
      return;
    }

    try
    {
      vim.MaterialDef.MaterialType materialType = material.getMaterialType<vim.MaterialDef.MaterialType>();

      if (materialType == vim.MaterialDef.MaterialType.Base || materialType == vim.MaterialDef.MaterialType.Chrome)
      {
        // Removal checks only the type, not emission.
        reflectedMaterials.Remove(material);
      }
    }
    catch (System.Exception e)
    {
      DebugConsole.LogError("{0}", new object[] { e });
    }
  }

  private void ApplyGlassReflection(bool enabled)
  {
    ApplyGlassRefl(reflectedMaterials, enabled);
  }

  private void EndLoad(string name)
  {
    FindReflectedObjects();
    CreateReflectionMap();
  }

  private void FindReflectedObjects()
  {
    foreach (MeshRenderer mr in Object.FindObjectsOfType(typeof(MeshRenderer)))
    {
      foreach (Material m in mr.materials)
      {
        // Reads the vib.description enum here, while RegisterMaterial reads the vim.MaterialDef
        // enum.
        var materialType = m.getMaterialType<vib.description.Material.MaterialType>();

        if (materialType == vib.description.Material.MaterialType.Base || materialType == vib.description.Material.MaterialType.Chrome)
        {
          float emission = m.GetFloat("_Emission");

          if (emission < 1f)
          {
            reflectedMaterials.Add(m);
          }
        }
      }
    }
  }

  private void CreateReflectionMap()
  {
    // The cubemap's edge length comes from the front face's width.
    var texture = RenderSettings.skybox.GetTexture("_FrontTex");
    // Basically you take colors on the sky box and paste them in the cubemap, for this implementation you need
    // to flip some u's and v's, but only because I'm using standard sky box textures used by unity tutorials

    cubemap = new Cubemap(texture.width, TextureFormat.ARGB32, false);
    SetCubemapCol(cubemap, CubemapFace.NegativeX, "_RightTex", false, true);
    // Forces a collection after each face, so that face's full-size Color array can be reclaimed
    // before the next face allocates one.
    System.GC.Collect();
    SetCubemapCol(cubemap, CubemapFace.NegativeY, "_DownTex", false, true);
    System.GC.Collect();
    SetCubemapCol(cubemap, CubemapFace.NegativeZ, "_BackTex", false, true);
    System.GC.Collect();
    SetCubemapCol(cubemap, CubemapFace.PositiveX, "_LeftTex", false, true);
    System.GC.Collect();
    SetCubemapCol(cubemap, CubemapFace.PositiveY, "_UpTex", false, true);
    System.GC.Collect();
    SetCubemapCol(cubemap, CubemapFace.PositiveZ, "_FrontTex", false, true);
    System.GC.Collect();
    cubemap.Apply();

    // Set the reflection texture for use in any shader
    Shader.SetGlobalTexture("_CubeGlass", cubemap);
    // Applies the current setting immediately, so materials match it without waiting for a change
    // event.
    ApplyGlassRefl(reflectedMaterials, Singleton<SettingsService>.Instance.CurrentSettings.GlassReflection);
  }

  private void ApplyGlassRefl(IEnumerable<Material> materials, bool enabled)
  {
    if (materials == null)
    {
      return;
    }

    // Enabled maps to Chrome and disabled maps to Base for every tracked material, whatever type
    // it had when it was registered.
    vib.MaterialType materialType = enabled ? vib.MaterialType.Chrome : vib.MaterialType.Base;

    foreach (Material material in materials)
    {
      vib.MaterialBuilder.Instance.Change(material, materialType);
    }
  }
}
