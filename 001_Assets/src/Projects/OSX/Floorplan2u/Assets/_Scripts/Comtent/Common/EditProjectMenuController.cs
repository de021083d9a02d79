/*
 * Drives the project edit menu. Initialize wires each menu item's click to a screen change or to
 * the editor launch, and sets which items are enabled. Refresh greys items out from the loaded
 * project's state, so it should be called whenever the project, the user or editor availability
 * may have changed.
 */
using System;
using UnityEngine;
using aux;
using DorviLin;
using application.logic;
using config;
using amazon.lib;
using vib;
using ui.common;
using vim;
using iGUI;

[Serializable]
public sealed class EditProjectMenuController
{
	[SerializeField] private ExpandableComboBox editMenuComboBox;
	[SerializeField] private Element projectPropertiesElement;
	[SerializeField] private Element sceneAndShedulerElement;
	[SerializeField] private Element lightingAndMaterialsElement;
	[SerializeField] private Element visualsElement;
	
	public void Refresh()
	{
		Project project = Singleton<ProjectOpener>.Instance.LoadedProject;
		bool isProject = project != null;
		bool isProjectEditable = Singleton<ProjectOpener>.Instance.IsProjectEditable;
		bool isExistGeometryCahce = isProject && project.Prj4_IsExistCads();
		bool isUserInfoExist = UserInfo.CurrentUser != null;
		bool isEditorAvalable = RevisionControl.IsEditorAvalable();
		// The version text is compared as a string, so for example "v4.10" passes and "v3.50"
		// fails.
		bool isProjectVersionValid = isProject && (string.Compare(project.Params.version, "v4.00") >= 0);
		
		bool isEditEnabled = isProject && isProjectEditable && isProjectVersionValid && isUserInfoExist;
		
		editMenuComboBox.Passive = !isEditEnabled;
		
		projectPropertiesElement.Passive = !isEditEnabled;
		// Items that need the editor also require it to be available; lighting and visuals also
		// require the geometry cache to exist.
		sceneAndShedulerElement.Passive = !isEditEnabled || !isEditorAvalable;
		lightingAndMaterialsElement.Passive = !isEditEnabled || !isEditorAvalable || !isExistGeometryCahce;
		visualsElement.Passive = !isEditEnabled || !isEditorAvalable || !isExistGeometryCahce;
	}
	
	public void Initialize()
	{
		projectPropertiesElement.clickCallback += () => {
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN;
		};
		
		sceneAndShedulerElement.clickCallback += () => {
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN;
		};
		
		lightingAndMaterialsElement.clickCallback += () => ViewerMaster.instance.LauchEditor();
		
		visualsElement.clickCallback += () => {
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN;
		};
		
		bool isVR = VRManager.VRActive;
		bool isConsolidated = StartupSettings.IsBinaryConsolidated;
		
		// The whole menu toggle is disabled for consolidated builds and while VR is active.
		editMenuComboBox.ToggleButon.setEnabled(!isConsolidated && !isVR);
		
		bool isEditorAvalable = RevisionControl.IsEditorAvalable();
		// Editor-dependent items are enabled once here from editor availability; Refresh also
		// makes them passive on the same condition.
		sceneAndShedulerElement.setEnabled(isEditorAvalable);
		lightingAndMaterialsElement.setEnabled(isEditorAvalable);
		visualsElement.setEnabled(isEditorAvalable);
	}
}
