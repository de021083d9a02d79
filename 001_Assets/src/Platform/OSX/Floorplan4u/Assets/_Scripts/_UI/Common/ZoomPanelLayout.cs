/*
 * Keeps the zoom-in and zoom-out buttons placed symmetrically around the fit element, and
 * recomputes their positions only when the container or fit width changes.
 */
using UnityEngine;
using ui.common;
using iGUI;

[ExecuteInEditMode]
public class ZoomPanelLayout : MonoBehaviour
{
	[HideInInspector][SerializeField]
	private iGUIElement contaner;
	
	public Element zoomIn, fit, zoomOut;
	
	void Awake()
	{
		contaner = GetComponent<iGUIElement>();
	}
	
	float lastSelfWidth = 0;
	float lastFitWidth = 0;
	
	void Update()
	{
		if (fit.rect.width == lastFitWidth && lastSelfWidth == contaner.rect.width)
			return;
		lastFitWidth = fit.rect.width;
		lastSelfWidth = contaner.rect.width;
		Refresh();
	}
	
	void Refresh()
	{
		float fullWidth = contaner.rect.width;
		float fitWidth = fit.rect.width;
		float margin = 4.5f * 2;
		// Half the spare width, less a 48-unit button and the margins. For example, width 300 with
		// fit 100 gives 43, so zoomOut sits at 209.
		float delta = (fullWidth - fitWidth) / 2f - 48f - margin;
		if (delta < 2) delta = 2;
		zoomIn.setX(delta);
		zoomOut.setX(fullWidth - delta - 48f);
	}
}
