/*
 * Shows one PDF attachment row in a marker chat entry. Init stores the attachment comment and
 * fills the file name and size labels. A click after Init swaps the PDF icon for a busy indicator
 * and asks the attachment storage to show the PDF; the completion callback swaps them back. The
 * hover and normal style overrides recolor the background and the size label, and RefreshStatus
 * needs Init first because it reads the stored comment.
 */
using iGUI;
using UnityEngine;
using static vim.Marker;

public class MarkerAttachPDF : iGUIStyleController, IGotBackground, iMarkerAttachmentElement
{
    [SerializeField]
    private iGUIElement container;

    [SerializeField]
    private iGUIElement pdfImg;

    [SerializeField]
    private ui.common.Element indicator;

    [SerializeField]
    private iGUIElement background;

    [SerializeField]
    private iGUILabel fileNameLabel;

    [SerializeField]
    private iGUILabel sizeLabel;

    [SerializeField]
    private iGUIElement offlineBorder;

    [SerializeField]
    private StatusAnimator deliveredStatus;

    public iGUIElement mContainer
    {
        get { return container; }
    }

    public Comment commentData
    {
        get { return _comment; }
    }

    public GameObject gObject
    {
        get { return gameObject; }
    }

    private AttachmentComment _comment;

    /// <summary>
    /// Does nothing, so the color a parent chat element passes through the interface never changes
    /// this row's background.
    /// </summary>
    public new void SetBackground(Color color)
    {
    }

    public void Init(AttachmentComment attach)
    {
        _comment = attach;

        // Bytes are divided by 1048576 (1024 × 1024) and shown with two decimals. For example,
        // 2621440 bytes gives "2.50 MB".
        sizeLabel.label.text = string.Format("{0:0.00} MB", _comment.Size / 1048576f);
        fileNameLabel.label.text = _comment.Filename;
    }

    public void RefreshStatus()
    {
        iGUIHelper.RefreshDeliveredAndOfflineBorders(_comment, offlineBorder, deliveredStatus);
    }

    protected override void Awake()
    {
        base.Awake();
        area.clickCallback += onClick;
    }

    private void onClick(iGUIElement elem)
    {
        // Clicks that arrive before Init are ignored.
        if (_comment == null) return;

        ToggleIndicator(true);
        // The callback runs when the storage is done and restores the PDF icon.
        aux.Singleton<AttachmentsStorage>.Instance.ShowPDF(_comment, () => ToggleIndicator(false));
    }

    private static Color normalLabelColor = ColorsDef.FromInt(128, 128, 128);
    private static Color hoverLabelColor = Color.white;
    private static Color hoverBackgroundColor = ColorsDef.FromInt(187, 211, 249);

    protected override void SetNormalStyle()
    {
        base.SetNormalStyle();
        
        // Only the alpha is cleared, so the background becomes transparent. The next hover assigns
        // the full color again.
        background.backgroundColor.a = 0;
        sizeLabel.labelColor = normalLabelColor;
    }

    protected override void SetHoverStyle()
    {
        base.SetHoverStyle();

        background.backgroundColor = hoverBackgroundColor;
        sizeLabel.labelColor = hoverLabelColor;
    }

    private void ToggleIndicator(bool enable)
    {
        // The icon and the indicator are never shown together.
        pdfImg.setEnabled(!enable);
        indicator.setEnabled(enable);
    }
}
