/*
 * Mirrors the loaded project's title into the sibling Element, refreshing on project load and on
 * property edits, and clearing it when no project is loaded.
 */
using UnityEngine;

[RequireComponent(typeof(ui.common.Element))]
public class ProjectTitle : MonoBehaviour {
	ui.common.Element projectTitle;
	void Start() {
		projectTitle = GetComponent<ui.common.Element>();
		aux.Singleton<ProjectOpener>.Instance.LoadedProjectChanged += Refresh;
		aux.Singleton<ProjectOpener>.Instance.OnProjectPropertiesWereChanged += Refresh;
	}
	void Refresh(vib.Project project) {
		projectTitle.Title = project == null ? string.Empty : project.Title;
	}
}
