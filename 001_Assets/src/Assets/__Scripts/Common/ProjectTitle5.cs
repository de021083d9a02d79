/*
 * Writes the loaded project's title into a UI Text, or blanks it when none is loaded, refreshing
 * only when the loaded project changes.
 */
using UnityEngine;
using UnityEngine.UI;
using vib;

public class ProjectTitle5 : MonoBehaviour {
	[SerializeField] Text projectTitle;

	void Start() {
		aux.Singleton<ProjectOpener>.Instance.LoadedProjectChanged += OnLoadedProjectChanged;
	}

	private void OnLoadedProjectChanged(Project project) {
		projectTitle.text = project == null ? string.Empty : project.Title;
	}
}
