/*
 * Shows the empty-project panel only when no SceneBuilder2 instance exists and the marker list is
 * empty. It rechecks after markers load, are added or are deleted, after the project changes and
 * after a scene loads. It also keeps the caption in the current language and shifts the labels
 * left as marker panels open.
 */
using UnityEngine;
using services;
using aux;
using Daltalia.Localization;

public class NoIssuesPanelVisibility : MonoBehaviour
{
	[SerializeField]
	private iGUI.iGUIElement panel;
	[SerializeField]
	private iGUI.iGUIElement lblsContainer;

	[SerializeField]
	private ui.common.Element caption;

	private void Awake()
	{
		Singleton<Markers2>.Instance.OnMarkersLoaded += Refresh;
		Singleton<Markers2>.Instance.OnLoadedProjectChanged += x => Refresh();
		Singleton<Markers2>.Instance.OnMarkersDeleted += x => Refresh();
		Singleton<Markers2>.Instance.OnMarkersAdded += x => Refresh();
		
		Singleton<GUIMarkers>.Instance.OnOpenedPanelsCountChanged += SetCaptionMarginFromRight;
		Singleton<SceneLoader>.Instance.SceneLoaded += x => Refresh();
		Localize();
		Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += Localize;
	}

	private void Localize()
	{
		caption.Title = UserText.noIssuesInProject + "\n\n" + UserText.createFirstIssue;
	}
	
	private void Refresh()
	{
		panel.setEnabled(SceneBuilder2.Instance==null && Singleton<Markers2>.Instance.markers.Count == 0);
	}
	
	private void SetCaptionMarginFromRight(int margin)
	{
		// The right margin grows by 256 per opened panel, so 2 panels give 512.
		lblsContainer.setMargin(new RectOffset(0, 256*margin, 0, 0));
	}
}
