/*
 * Creates Unity materials from a fixed table that maps each MaterialType to a shader. The
 * singleton is created on first access to Instance. Its constructor looks up each shader by name
 * once and caches only those that are found. Build makes a new material with a cached shader.
 * Change swaps the shader on an existing material and hands the material back. Water is the
 * exception in both: it is loaded as a ready Material asset from Resources instead of being built
 * from the cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace vib
{
	internal sealed class MaterialBuilder
	{
		/// <summary>
		/// Created on the first read of Instance, and the shader lookups in the constructor run at
		/// that moment.
		/// </summary>
		private static MaterialBuilder instance = null;
		IDictionary<MaterialType, Shader> shaderCache = new Dictionary<MaterialType, Shader>();

		public static MaterialBuilder Instance
		{
			get {

				if (instance != null)
					return instance;

				instance = new MaterialBuilder();
				return instance;
			}
		}

		public Material Build(MaterialType type)
		{
			// Water skips the cache, and each call loads the asset again. The result is null if
			// the asset is missing or is not a Material.
			if (type == MaterialType.Water)
				return Resources.Load("Water4Viewer") as Material;

			Shader shader = null;
			// A type whose shader was not found has no cache entry, so the error is logged and
			// null is returned; callers must handle null.
			if (!shaderCache.TryGetValue(type, out shader) || shader == null)
			{
				global::DebugConsole.LogError(string.Format("Can't find shader for material, type: {0}", type));
				return null;
			}
			var mat = new Material(shader);
			mat.name = type.ToString();
			// HideAndDontSave keeps the material out of the hierarchy and out of saved scenes.
			// Unity does not unload such objects automatically, so they stay until destroyed.
			mat.hideFlags = HideFlags.HideAndDontSave;

			return mat;
		}

		public Material Change(Material instance, MaterialType type)
		{
			// For Water, the given material is ignored and a new one from Build is returned, so
			// callers must use the return value.
			if(type == MaterialType.Water)
				return Build(type);

			Shader shader = null;

			if (!shaderCache.TryGetValue(type, out shader) || shader == null)
			{
				global::DebugConsole.LogError(string.Format("Can't find shader for material, type: {0}", type));
				// If the shader is missing, the material is returned unchanged.
				return instance;
			}
			if (instance.shader != shader)
				instance.shader = shader;

			return instance;
		}

		private MaterialBuilder()
		{
			// Some types share a shader name: Base with Specular, and Chrome with
			// TransparecySpecularWithReflection. Water is cached, but Build and Change never read
			// its entry.
			CacheShader(MaterialType.Default, "Diffuse");
			CacheShader(MaterialType.Diffuse, "Daltalia/Diffuse");
			CacheShader(MaterialType.Specular, "Daltalia/Specular");
			CacheShader(MaterialType.TransparecySpecular, "Daltalia/Transparency/Specular");
			CacheShader(MaterialType.TransparecySpecularWithReflection, "Daltalia/Transparency/SpecularRefl");
			CacheShader(MaterialType.BumpedSpecular, "Daltalia/Bumped/Specular");
			CacheShader(MaterialType.AlphaTest, "Daltalia/Alphatest");
			CacheShader(MaterialType.FullLightmappedSpecular, "Daltalia/FullLightmapped/Specular");
			CacheShader(MaterialType.FullLightmappedBumpedSpecular, "Daltalia/FullLightmapped/Bumped/Specular");
			CacheShader(MaterialType.AmbientedSpecular, "Daltalia/Ambiented/Specular");
			CacheShader(MaterialType.AmbientedBumpedSpecular, "Daltalia/Ambiented/Bumped/Specular");
			CacheShader(MaterialType.Skybox, "RenderFX/Skybox");
			CacheShader(MaterialType.Water, "FX/Water");
			CacheShader(MaterialType.Backlighter, "Daltalia/Backlighter");
			CacheShader(MaterialType.SelfIluminated, "Daltalia/SelfIlluminatedSpecular");
			CacheShader(MaterialType.Base, "Daltalia/Specular");
			CacheShader(MaterialType.Chrome, "Daltalia/Transparency/SpecularRefl");
		}

		/// <summary>
		/// Shader.Find returns null for an unknown name, and that type is then left out of the
		/// cache. Add throws on a duplicate type; the exception is caught and logged, and the first
		/// entry is kept.
		/// </summary>
		private bool CacheShader(MaterialType type, string id)
		{
			try
			{
				Shader shader = Shader.Find(id);
				if (shader == null)
					return false;
				shaderCache.Add(type, shader);
				return true;
			}
			catch (System.Exception e)
			{
				global::DebugConsole.LogError(string.Format("Build shader, id: {0}, type: {1}.\n{2}", id, type, e));
				return false;
			}
		}
	}
}
