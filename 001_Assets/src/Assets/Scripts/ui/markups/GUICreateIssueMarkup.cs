/*
 * Opens a full-screen editor where markups are drawn over one of two backgrounds: a picture
 * texture or the sheet view given in OpenData. Open sets up the buttons, the markup manager and
 * the chain of gesture handlers for that background. A photo or attached picture replaces the
 * texture and deletes existing markups. Done or title confirmation runs a coroutine that takes a
 * GUI screenshot, converts the markups, passes them in ReturnData to finishHandler and then
 * closes. The cancel and delete paths call cancelHandler and close. The component destroys only
 * textures it loaded itself.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using aux;
using vim;
using Vector2 = UnityEngine.Vector2;



/// <summary>
/// GUI Component to create a new issue with markups.
/// </summary>
public partial class GUICreateIssueMarkup : MonoBehaviour, ISheetControl
{
    public partial class OpenData
    {
        /// <summary>
        /// eCREATION shows the title entry and picture buttons. eEDIT shows the done and cancel
        /// buttons.
        /// </summary>
        public enum Mode
        {
            eCREATION = 1,
            eEDIT = 2
        };

        public Mode editMode;
        public System.Action<ReturnData> finishHandler;
        public System.Action cancelHandler;
        public bool allowSetPositionMode;
        public ISheetView sheetVIew = null;

        public string title = null;

        public Texture2D texture = null;
        public vim.SMarker externalMarker = null;
        /// <summary>
        /// These are the markups shown for editing when the editor opens.
        /// </summary>
        public List<vim.Marker.Markup> markups2edt = null;
        public OpenData(Mode editMode, System.Action<ReturnData> finishHandler, System.Action cancelHandler, bool allowSetPositionMode)
        {
            this.editMode = editMode;
            this.finishHandler = finishHandler;
            this.cancelHandler = cancelHandler;
            this.allowSetPositionMode = allowSetPositionMode;
        }
        /// <summary>
        /// These handlers are used in place of the image handler while no picture is shown, for
        /// example while position mode is on.
        /// </summary>
        public List<IGestureHandler> backgroundHandlers = new List<IGestureHandler>();

        /// <summary>
        /// When set, these props place the opened texture instead of fitting it to the view.
        /// </summary>
        public ImageGestureHandler.ImgProps screenshotProps = null;
    }
}

/// <summary>
/// GUI Component to create a new issue with markups.
/// </summary>
public partial class GUICreateIssueMarkup : MonoBehaviour, ISheetControl
{
    public class ReturnData
    {
        public string title = string.Empty;
        public Texture2D texture = null;
        public Texture2D screenShotTexture = null;// texture with screenshot image
        public List<vim.Marker.Markup> vimMarkups = null;
        /// <summary>
        /// This is only set when a sheet view is present, with y rescaled by the document's aspect
        /// ratio.
        /// </summary>
        public Vector2 markupsPos;

    }
}

/// <summary>
/// GUI component to create a new issue with markups.
/// </summary>
public partial class GUICreateIssueMarkup : MonoBehaviour, ISheetControl
{
    [SerializeField]
    private iGUI.iGUIContainer container;
    [SerializeField]
    private GestureSystem gestureSystem;
    [SerializeField]
    private iGUI.iGUIElement toolbarsContainer;
    [SerializeField]
    private GUIEditMarkerTitle enterTitleContainer;
    /// <summary>
    /// MarkupManager
    /// </summary>
    [SerializeField]
    private MarkupManager markups;
    /// <summary>
    /// GUI image.
    /// </summary>
    [SerializeField]
    private iGUI.iGUIElement guiImgContainer;
    [SerializeField]
    private iGUI.iGUIImage guiImg;
    /// <summary>
    /// Screen block clicks area.
    /// </summary>
    [SerializeField]
    private ui.common.Area screenBlockClicksArea;
    /// <summary>
    /// Gui gestures handler.
    /// </summary>
    [SerializeField]
    private GUIGesturesHandler guiBlockers;
    /// <summary>
    /// Inspectors container.
    /// </summary>
    [SerializeField]
    private iGUI.iGUIContainer inspectorsContainer;
    /// <summary>
    /// Left toolbar container container.
    /// </summary>
    [SerializeField]
    private iGUI.iGUIContainer leftToolbarContainer;
    /// <summary>
    /// Got to camera button.
    /// </summary>
    [SerializeField]
    private ui.common.Element photoButton;

    [SerializeField]
    private ui.common.Element addPicFileButton;

    /// <summary>
    /// Done edit markups button.
    /// </summary>
    [SerializeField]
    private ui.common.Element doneEditMode;
    /// <summary>
    /// Cancel edit markups mode button.
    /// </summary>
    [SerializeField]
    private ui.common.Element cancelEditMode;
    /// <summary>
    /// Image gesture handler.
    /// </summary>
    [SerializeField]
    private ImageGestureHandler imgGestures;

    /// <summary>
    /// This is set while the screenshot coroutine runs. It stops a second start of the coroutine
    /// and makes the cancel button do nothing. Open and Close clear it.
    /// </summary>
    bool isCompletingMarkupCreation = false;

    [NonSerialized]
    private Texture2D currentTexture = null;
    /// <summary>
    /// This is true only for textures loaded here from a photo or file. Those are destroyed when
    /// replaced or on Close. A texture passed in through OpenData is never destroyed here.
    /// </summary>
    bool currentTextureShouldBeDestroyed = false;

    /// <summary>
    /// Open data. Data that was given to config this widget. Createing (completing) markup issue or changing.
    /// </summary>
    OpenData openData;

    /// <summary>
    /// Related (relative to) sheet view, to get document rect. (size of background image)
    /// </summary>
    private ISheetView sheetView = null;
    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="GUICreateIssueMarkup"/> is visible.
    /// </summary>
    /// <value><c>true</c> if visible; otherwise, <c>false</c>.</value>
    public bool Visible
    {
        get
        {
            return container.enabled;
        }
        private set
        {
            // Showing or hiding the editor also switches the gesture system and the top toolbar's
            // hide flag.
            container.enabled = value;
            SuperTopToolbar.Instance.forceHideOnNewIssue = value;
            gestureSystem.SetActive(value);
        }
    }

    void Awake()
    {
        markups.isEditModeAllowed = true;
        markups.OnSetPositionModeToggled += OnSetPositionModeToggled;
        enterTitleContainer.confirmDelete += OnConfirmDelete;
        enterTitleContainer.done += OnTitleDone;
        doneEditMode.clickCallback += HandleDoneEditMode;
        cancelEditMode.clickCallback += HnadleCancelEditMode;
        screenBlockClicksArea.clickCallback += () => {};
		// The photo button needs a camera. Open evaluates it again together with creation mode.
		photoButton.setEnabled(PhotoTaker.HasCamera());
        photoButton.clickCallback += ()=>{GetPhoto();};

        addPicFileButton.setEnabled(true);
        addPicFileButton.clickCallback += ()=>{GetAttachment();};
    }

    private void OnSetPositionModeToggled(bool positionModeOn)
    {
        // In position mode the picture is hidden so the sheet serves as background. The markup
        // rect is then taken from the sheet.
        if(currentTexture != null)
            ToggleImgContainer(!positionModeOn);
        OnSheetPositionUpdated();
    }

    public void Open(OpenData data)
    {
        isCompletingMarkupCreation = false;
        Visible = true;
        openData = data;
        sheetView = openData.sheetVIew;
        // The destroy flag is false because the caller keeps ownership of the opened texture.
        SetTexture(openData.texture, false, openData.screenshotProps);

        Rect rect;
        float pointsWidth;
        if (currentTexture != null)
        {
            rect = imgGestures.GetRect();
            // The points width is 0.75 times the image width, the same factor ChangeToNewTexture
            // uses.
            pointsWidth = guiImg.image.width * 0.75f;
        }
        else
        {
            // Without a texture, sheetVIew must be set. The editor registers itself as the sheet's
            // markup container, and Close pops it again.
            rect = sheetView.GetDocumentRect();
            pointsWidth = sheetView.GetPointsWidth();
            sheetView.SetMarkupContainer(this);
        }

        bool creationMode = openData.editMode == OpenData.Mode.eCREATION;
        bool editMode = openData.editMode == OpenData.Mode.eEDIT;
        // Thumb up/down markups are shown unless the sheet reports IsPDVF. For such a sheet, they
        // are shown only when editing over a picture.
        bool showThumbUpDown = (sheetView == null || !sheetView.IsPDVF())
            || (sheetView.IsPDVF() && editMode && currentTexture != null);
        markups.ShowMarkups(openData.markups2edt, showThumbUpDown, rect, pointsWidth, openData.allowSetPositionMode, currentTexture != null);
        markups.Visible = true;

        photoButton.setEnabled(creationMode && PhotoTaker.HasCamera());
        addPicFileButton.setEnabled(creationMode);

        enterTitleContainer.container.setEnabled(creationMode);
        doneEditMode.setEnabled(editMode);
        cancelEditMode.setEnabled(editMode);

        enterTitleContainer.RefreshToCleanState();

        if (openData.title != null)
            enterTitleContainer.SetTitle(openData.title);

        // The top margin of the inspectors and the left toolbar is 96 in creation mode and 48
        // otherwise.
        int margin = creationMode ? 96: 48;
        RectOffset margins = new RectOffset(0,0,margin,0);
        inspectorsContainer.setMargin (margins);
        leftToolbarContainer.setMargin (margins);
        if (creationMode)
        {
            enterTitleContainer.FocusOnTitle();
        }
    }
    /// <summary>
    /// A non-null source replaces the current texture, destroying the previous one only if it was
    /// owned. It then sizes the image, fits it or applies props, and passes the image rect to the
    /// markups. A null source clears currentTexture. Either way the image container is switched to
    /// match.
    /// </summary>
    private void SetTexture (Texture2D srcTexture, bool destroyHereAfterwards, ImageGestureHandler.ImgProps props)
    {
        if (srcTexture != null)
        {
            if (currentTextureShouldBeDestroyed && currentTexture != null)
                Destroy (currentTexture);
            currentTexture = srcTexture;
            currentTextureShouldBeDestroyed = destroyHereAfterwards;
            
            guiImg.image = currentTexture;
            guiImg.setWidth (currentTexture.width);
            guiImg.setHeight (currentTexture.height);
            if(props == null)
                imgGestures.Fit ();
            else
                imgGestures.ApplyPosition(props);
            markups.SetImageRect (imgGestures.GetRect ());
        }
        else
        {
            currentTexture = null;
        }
        ToggleImgContainer (currentTexture != null);
    }

    /// <summary>
    /// Gesture handlers are rebuilt in this order: the image handler when the picture is shown,
    /// otherwise openData.backgroundHandlers, then markups, then guiBlockers. Hiding the picture
    /// therefore needs openData to be set.
    /// </summary>
    void ToggleImgContainer (bool enable)
    {
        guiImgContainer.setEnabled (enable);
        screenBlockClicksArea.setEnabled (enable);
        List<IGestureHandler> handlers = new List<IGestureHandler>();
        if (enable)
        {
            handlers.Add (imgGestures);
        }
        else
        {
            handlers.AddRange(openData.backgroundHandlers);
        }
        handlers.Add (markups);
        handlers.Add (guiBlockers);
        gestureSystem.Refresh(handlers);

    }

    public bool HasTexture ()
    {
        return currentTexture != null;
    }
    public void OnSheetPositionUpdated ()
    {

        // The sheet rect is used only when there is no picture or position mode is on. In the
        // other case Update keeps the rect in step with the image.
        if (Visible && markups.Visible && (currentTexture == null || markups.isPositionMode) && sheetView != null)
        {
            markups.SetImageRect (sheetView.GetDocumentRect ());
        }
    }
    void Update ()
    {
        // Each frame the markups are given the current image rect, so they follow any change to
        // where the picture is drawn.
        if (Visible && markups.Visible && currentTexture != null && !markups.isPositionMode)
        {
            markups.SetImageRect (imgGestures.GetRect ());
        }
    }
    void OnTitleDone ()
    {
        // This runs only after the screenshot has been taken.
        Action<Texture2D> onScreenshot = (screenshot) =>
        {
            string title = enterTitleContainer.GetTitle ();
            if (openData.finishHandler != null)
            {
                this.markups.SetStandartMode();
                // Markups are converted after SetStandartMode and before Close, which clears them.
                var markups = this.markups.markups.ConvertAll<vim.Marker.Markup>(m=>m.Convert2Vim());

                ReturnData data = new ReturnData();
                data.texture = currentTexture;
                data.title = title;
                data.vimMarkups = markups;
                if (sheetView != null)
                {
                    Vector2 pos = this.markups.GetMarkupPosition ();
                    Rect doc = sheetView.GetDocumentRect ();
                    // For a document rect of 800 by 400, a y of 0.25 becomes 0.5.
                    pos.y = pos.y*(doc.width/doc.height);
                    data.markupsPos = pos;
                }

                data.screenShotTexture = screenshot;

                openData.finishHandler(data);
            }
        };
        StartCoroutine (CreateScreenshotAndFinish (onScreenshot));
    }
   

    void HandleDoneEditMode ()
    {
        Statistics.AddStat (StatActionType.eISSUE_EDITED);
        Action<Texture2D> onScreenshot = (screenshot) =>
        {
            if (openData.finishHandler != null)
            {
                this.markups.SetStandartMode();
                var markups = this.markups.markups.ConvertAll<vim.Marker.Markup>(m=>m.Convert2Vim());

                ReturnData data = new ReturnData();
                data.vimMarkups = markups;
                data.screenShotTexture = screenshot;

                openData.finishHandler(data);
            }
        };
        StartCoroutine (CreateScreenshotAndFinish (onScreenshot));
    }

    /// <summary>
    /// Toolbars are hidden before the screenshot. The picture is shown again in case position mode
    /// hid it, and its rect refreshed. After one frame for that and two more after SetStandartMode,
    /// the GUI screenshot is taken.
    /// </summary>
    IEnumerator CreateScreenshotAndFinish (Action<Texture2D> finish)
    {
        if (isCompletingMarkupCreation)
            yield break;
        isCompletingMarkupCreation = true;
        toolbarsContainer.setEnabled (false);
        leftToolbarContainer.setEnabled (false);
        if (currentTexture != null)
        {
            ToggleImgContainer (true);
            markups.SetImageRect (imgGestures.GetRect ());
            yield return null;
        }
        markups.SetStandartMode ();
        yield return null;
        yield return null;
        // finish runs before Close, so it still sees openData and the markups. The toolbars come
        // back only after Close.
        Action<UnityEngine.Texture2D> onScreenshot = (screenshot) =>
        {
            finish.Invoke(screenshot);
            Close ();
            toolbarsContainer.setEnabled (true);
            leftToolbarContainer.setEnabled (true);
        };
        ScreenBaker.Instance.CreateGUIScreenShot (onScreenshot);
    }

    /// <summary>
    /// The delete confirmation closes without the guard that HnadleCancelEditMode checks.
    /// </summary>
    void OnConfirmDelete ()
    {
        if (openData.cancelHandler != null)
            openData.cancelHandler ();
        Close ();
    }
    void HnadleCancelEditMode ()
    {
        // Cancelling is ignored while the screenshot and finish sequence is running.
        if (isCompletingMarkupCreation)
            return;
        
        if (openData.cancelHandler != null)
            openData.cancelHandler ();
        Close ();
    }

    public void ForceClose ()
    {
        // Calling this while hidden does nothing, so cancelHandler is called at most once per
        // visible session.
        if (!Visible)
            return;
        if (openData != null && openData.cancelHandler != null)
        {
            openData.cancelHandler ();
        }
        Close ();
    }
    /// <summary>
    /// Close destroys an owned texture, hides the editor, clears and hides the markups, and
    /// unregisters from the sheet view.
    /// </summary>
    void Close ()
    {
        if (currentTextureShouldBeDestroyed && currentTexture != null)
            Destroy (currentTexture);
        currentTextureShouldBeDestroyed = false;
        currentTexture = null;
        Visible = false;
        markups.Clear ();
        markups.Visible = false;
        isCompletingMarkupCreation = false;
        if (sheetView != null)
            sheetView.PopMarkupContainer (this);
    }

	private void GetPhoto()
	{
        // The photo arrives later through AddPhoto.
        Singleton<PhotoTaker>.Instance.BeginInvoke(AddPhoto);
	}

    private void GetAttachment()
    {
        Singleton<AttachPictureWindow>.Instance.BeginInvoke(AddAttachment, AttachPictureWindow.FilterMode.PICTURE);
    }

    private void AddAttachment(bool result, string path)
    {
        // A cancelled pick or an empty path is ignored.
        if (!result || string.IsNullOrEmpty(path))
            return;

        // Only files ending in .jpg or .png, in any letter case, are accepted. Others are silently
        // ignored.
        string l = path.ToLower();
		if (l.EndsWith (".jpg") || l.EndsWith (".png"))
		{
	        try {
	            Statistics.AddStat (StatActionType.eATTACH_ADDED);
	            AddPicture (path);
	        } catch(System.Exception ex) {
	            Debug.LogException(ex);
	        }
		}
    }
    /// <summary>
    /// Adds the picture.
    /// </summary>
    /// <param name="path">Picture path.</param>
    private void AddPicture(string path)
    {
        Texture2D tex = ChatMessageController.LoadTexture(path);

        // A texture with zero width or height is destroyed and ignored.
        if (tex.height == 0 || tex.width == 0) {
            Destroy(tex);
            return;
        }

        tex = TextureHelper.Scale2FitIfLargerForIssue(tex);

        ChangeToNewTexture (tex);
    }

    private void AddPhoto(bool result, UnityEngine.Texture2D screenshot)
    {
		if(WebCameraPhotoTaker.logsEnabled)
		{
			Debug.LogWarning("AddPhoto " + result);

	        if (screenshot != null)
	        {
	            Debug.LogWarning("screenshot " 
	                            + screenshot.width + "x" 
	                            + screenshot.height);
	        }
		}

        // A failed or empty photo returns without changing the editor.
        if (!result || screenshot == null || screenshot.height == 0 || screenshot.width == 0) {
			return;
		}

        try
        {
            // If the editor was closed while the photo was being taken, the photo is destroyed
            // because nothing would own it.
            if(!Visible)
            {
                Destroy(screenshot);
                return;
            }

            screenshot = TextureHelper.Scale2FitIfLargerForIssue (screenshot);
            Statistics.AddStat (StatActionType.ePHOTO_TAKEN);
            ChangeToNewTexture (screenshot);
        }
        catch(Exception e)
        {
            Debug.LogException(e);
        }
    }
    /// <summary>
    /// A new picture makes this component the texture's owner. All markups are deleted, the image
    /// rect is passed on, and the points width is set from the new texture.
    /// </summary>
    void ChangeToNewTexture (Texture2D tex)
    {
        markups.SetRenderOnChangeRect (true);
        SetTexture (tex, true, null);
        markups.SetStandartMode ();
        markups.DeleteAllMarkups ();
        markups.SetImageRect (imgGestures.GetRect ());
        markups.SetPointsWidth (tex.width * 0.75f);
    }
}
