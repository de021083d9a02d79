/*
 * Drives three view toggles shown while a clash marker is examined: isolation, which switches
 * scene rendering off; a section box fitted to the selected marker; and transparency of all
 * objects. Each click flips its toggle, applies only that setting, then reports the selected
 * marker outward through Markers2 with false. GetFlags packs the three states into a ClashView
 * bitmask. Visible maps to the inverse of the Animatable's OriginalState.
 */
using UnityEngine;
using ui.common;
using vim;
using aux;

/// <summary>
/// Это тулбар для просмотра маркеров типа Clash
/// </summary>
public class ClashToolbar : MonoBehaviour {

	Animatable transparencyAnimation;

	[SerializeField] ToggleButton isolateToggle;
	[SerializeField] ToggleButton sectionBoxToggle;
	[SerializeField] ToggleButton transparencyToggle;

	public bool Visible {
		get {return !transparencyAnimation.OriginalState;}
		set {transparencyAnimation.OriginalState = !value;}
	}

	void Awake () {
		transparencyAnimation = GetComponent<Animatable>();

        // Initial state, set before any handler is attached: isolation off, section box and
        // transparency on, so GetFlags starts as SectionBox | Transparent.
        isolateToggle.Off();

        sectionBoxToggle.On();
		transparencyToggle.On();

		isolateToggle.clickCallback += 		HandleIsolateClickCallback;
		sectionBoxToggle.clickCallback += 	HandleSectionBoxClickCallback;
		transparencyToggle.clickCallback += 	HandleTransparencyClickCallback;
	}

	public void ApplyCurrentRenderSetting ()
	{
        // Isolation on means rendering off; ResumeRendering sets rendering back to true without
        // touching the toggle.
        SceneBuilder2.doRender = !isolateToggle.IsOn;
    }

	public void ApplyCurrentTransparencySetting()
	{
		if (transparencyToggle.IsOn == true)
			LayerItemsTransparator.MakeAllObjectsTransparent();
		else 
		{
			LayerItemsTransparator.ResetTransparency();
			Singleton<LayersTable>.Instance.SetOpaque(true, true);
		}
	}

	public void ApplyCurrentSectionBoxSettings (Marker marker)
	{
		// A null marker returns here, so the section cube is neither set nor cleared, whatever the
		// toggle says.
		if (marker == null)
			return;
		
		if (sectionBoxToggle.IsOn == true)
		{
			if (SceneBuilder2.Instance != null)
				Singleton<SectionCube>.Instance.SetSectionCube(marker);;
		}
		else
			Singleton<SectionCube>.Instance.Clear();
	}

	void HandleIsolateClickCallback ()
	{
		isolateToggle.Toggle();
		ApplyCurrentRenderSetting();
		SendMarkerSelectionOutside();
	}


	void HandleTransparencyClickCallback ()
	{
		transparencyToggle.Toggle();
		ApplyCurrentTransparencySetting();
		SendMarkerSelectionOutside();
	}

	void HandleSectionBoxClickCallback ()
	{
		sectionBoxToggle.Toggle();
		var v = Singleton<GUIMarkers>.Instance.selectedVimMarker;
		ApplyCurrentSectionBoxSettings (v);
		SendMarkerSelectionOutside();
	}

	void SendMarkerSelectionOutside()
	{
		Singleton<Markers2>.Instance.SendMarkerSelectionOutside(Singleton<GUIMarkers>.Instance.selectedVimMarker, false);
	}

	public DorviLin.ClashView GetFlags()
	{
		var result = DorviLin.ClashView.None;
		if (isolateToggle.IsOn)
			result |= DorviLin.ClashView.Isolate;
		if (sectionBoxToggle.IsOn)
			result |= DorviLin.ClashView.SectionBox;
		if (transparencyToggle.IsOn)
			result |= DorviLin.ClashView.Transparent;
		return result;
	}

    public void ResumeRendering()
    {
        SceneBuilder2.doRender = true;
    }
}
