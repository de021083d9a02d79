/*
 * Keeps the name of the loaded scene and raises SceneLoaded when Processed reports it; Close
 * clears the name, destroys the scene root's GameObject and restores the skybox that Awake saved.
 */
using System;
using UnityEngine;

public sealed partial class SceneLoader : MonoBehaviour
{
	public string LoadedSceneName { get; private set; }

	public System.Action<string> SceneLoaded;
	public System.Action<string> SceneClosed;

	private Material SkyboxDefault;

	void Awake()
	{
		SkyboxDefault = RenderSettings.skybox;
	}

	public void Processed(string name)
	{
		LoadedSceneName = name;

		if (SceneLoaded != null)
			SceneLoaded(LoadedSceneName);
	}

	public void Close()
	{
		LoadedSceneName = String.Empty;

		if (Scene.vimRoot != null)
		{
			UnityEngine.Object.Destroy(Scene.vimRoot.gameObject);
			Scene.vimRoot = null;
		}

		RenderSettings.skybox = SkyboxDefault;
	}
}
