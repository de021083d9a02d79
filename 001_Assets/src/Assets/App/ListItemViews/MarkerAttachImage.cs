/*
 * Shows one image attachment of a marker comment as a clickable thumbnail. Init stores the comment
 * and the click action, then asks the marker API for the attachment. GotTexture then downloads the
 * image from the returned path, or clears the preview when the path is null or empty. OnDestroy
 * releases the image from the texture cache, which pairs with the RefreshGameObjectTexture call in
 * SetPreview.
 */
using amazon.lib;
using aux;
using iGUI;
using UnityEngine;
using network;
using ui.common;
using vim;
using Color = UnityEngine.Color;
using services;

public class MarkerAttachImage : MonoBehaviour, IGotBackground, iMarkerAttachmentElement {
	
	[SerializeField]
	private iGUIElement container;

	public iGUIElement mContainer => container;
	
	[SerializeField]
	private iGUIImage image;
	
	[SerializeField]
	private iGUIElement backgroundCorners;

	[SerializeField]
	private iGUIElement offlineBorder;

	[SerializeField]
	private StatusAnimator deliveredStatus;

	[SerializeField]
	private Area clickArea;
	
	private Marker.BaseAttachmentComment _comment;
	
	public Marker.Comment commentData {
		get {
			return _comment;
		}
	}

	public GameObject gObject {
		get {
			return gameObject;
		}
	}
	
	public void Init(Marker marker, Marker.BaseAttachmentComment attach, System.Action onClickAction) {
		_comment = attach;
		this.onClickAction = onClickAction;
		Marker.api.RequestAttachment(marker, attach, true, GotTexture, false);
	}
	
	public void RefreshStatus() {
		iGUIHelper.RefreshDeliveredAndOfflineBorders(_comment, offlineBorder, deliveredStatus);
	}
	
	System.Action onClickAction;
	protected void Awake() {
		// The click area is hooked up once, in Awake. onClick runs whatever action the latest Init
		// stored, and does nothing before Init has run.
		clickArea.clickCallback += onClick;		
	}
	
	void onClick() {
		if(onClickAction != null) {
			onClickAction();
		}
	}

	void GotTexture(Result result, string path) {
        if (!string.IsNullOrEmpty(path)) {
            ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point, SetPreview);
        } else {
            SetPreview(null);
        }
    }

    void SetPreview(Texture texture) {
        TextureCache.RefreshGameObjectTexture(image, texture, null);
    }

	public void SetBackground(Color color) {
		backgroundCorners.backgroundColor = color;
	}
    
    void OnDestroy() {
        TextureCache.UnuseTexture(image);
    }
}
