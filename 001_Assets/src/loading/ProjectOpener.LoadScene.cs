/*
 * As an iterator, LoadScene does nothing until first enumerated. The builder then opens the
 * project; an exception there closes the builder and is rethrown. Each progress value is passed on
 * unless cancelChecker returns true, which closes the builder and ends without telling the
 * SceneLoader. A null cancelChecker never cancels.
 */
using System;
using System.Collections.Generic;
using aux;

partial class ProjectOpener
{
	/// <summary>
	/// Builds the project's 3D scene a step at a time (yields the progress, 0..1): a new SceneBuilder2 opens the
	/// project's scene and loads it from the local files, then the SceneLoader tells that the scene is loaded.
	/// Asked between the steps, cancelChecker stops it and closes what was built; a scene that fails to open is closed.
	/// </summary>
	public static IEnumerable<float> LoadScene(vib.Project project, Func<bool> cancelChecker)
	{
		var builder = new SceneBuilder2();
		try
		{
			builder.Open(project);
		}
		catch
		{
			builder.Close();	// no scene: the builder goes, so the scene is not taken as loaded
			throw;
		}
		foreach (float progress in builder.PreLoadLocal(project))
		{
			if (cancelChecker != null && cancelChecker())
			{
				builder.Close();
				yield break;
			}
			yield return progress;
		}
		// Scene.vimRoot being null sends an empty scene name.
		Singleton<SceneLoader>.Instance.Processed(Scene.vimRoot != null ? Scene.vimRoot.sceneName : string.Empty);
	}
}
