/*
 * Shows information, error and confirmation messages, and only while the FeaturesController is in
 * or can switch to the MEASSAGE_BOX screen. Each Show method first claims that screen state. It
 * then sets State, which swaps the title, icon, OK position and Cancel visibility. Next it stores
 * the callback, truncates and lays out the message, and turns Visible on. Hiding hands the screen
 * state back. Awake subscribes to state changes, so leaving MEASSAGE_BOX from elsewhere also hides
 * the window. The button handlers hide first and then report true for OK or false for Cancel.
 */
using UnityEngine;

[RequireComponent(typeof(ui.common.Area))]
[RequireComponent(typeof(ui.common.TransparencyAnimation))]
public partial class MessageBoxWindow : MonoBehaviour
{
    /// <summary>
    /// Selects the layout the State setter applies; none is only the field's default, so the
    /// information assignment in Start always applies its layout.
    /// </summary>
    private enum MessageBoxState
    {
        none,
        information,
        error,
        confirmation
    }

    /// <summary>
    /// Names share values: Ok and Continue are both 0, and Cancel and Abort are both 1, so a stored
    /// value cannot tell them apart.
    /// </summary>
    public enum UserDecisionEnum
    {
        None = -1,

        Ok = 0,
        Continue = 0,

        Cancel = 1,
        Abort = 1,

        Terminate = 2,

        Decision3 = 3,
        Decision4 = 4
    }

    /// <summary>
    /// Longer messages keep only their first 256 characters; a 300-character text loses its last
    /// 44.
    /// </summary>
    public const int maxMessageLenght = 256;
    
    [SerializeField]
    ui.common.Element title;
    [SerializeField]
    ui.common.Element messageLabel;
    [SerializeField]
    iGUI.iGUIElement messageWindowContainer;
    [SerializeField]
    iGUI.iGUIElement messageContainer;
    [SerializeField]
    ui.common.Element okButton;
    [SerializeField]
    ui.common.Element cancelButton;
    [SerializeField]
    ui.common.Element icon;
    [SerializeField]
    Texture2D informationIcon;
    [SerializeField]
    Texture2D errorIcon;
    [SerializeField]
    Texture2D confirmationIcon;

    MessageBoxState state;
    /// <summary>
    /// Holds only the callback of the latest Show call; a later Show replaces it before any click,
    /// so the earlier caller is never told. Null means nobody is notified.
    /// </summary>
    System.Action<bool> callback;
    delegate void Responce();

    ui.common.Animatable transparencyAnimation;

    public bool Visible
    {
        get { return transparencyAnimation.Visible; }
        set
        {
            if (Visible == value)
            {
                return;
            }
            // The screen state is reverted only while the message box still owns it, so a hide
            // after another screen has taken over leaves that screen's state alone.
            if (!value && aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.MEASSAGE_BOX)
            {
                aux.Singleton<application.logic.FeaturesController>.Instance.RevertState();
            }
            transparencyAnimation.Visible = value;
        }
    }

    MessageBoxState State
    {
        get { return state; }
        set
        {
            if (state == value)
            {
                return;
            }
            state = value;
            // Confirmation moves OK to x 0 and enables Cancel; the other states move OK to x 0.5
            // and disable Cancel.
            if (state == MessageBoxState.confirmation)
            {
                title.Title = aux.UserText.ConfirmationTitle;
                icon.Style.normal.background = confirmationIcon;
                okButton.setX(0);
                cancelButton.setEnabled(true);
            }
            else if (state == MessageBoxState.error)
            {
                title.Title = aux.UserText.ErrorTitle;
                icon.Style.normal.background = errorIcon;
                okButton.setX(0.5f);
                cancelButton.setEnabled(false);
            }
            else
            {
                title.Title = aux.UserText.InfomationTitle;
                icon.Style.normal.background = informationIcon;
                okButton.setX(0.5f);
                cancelButton.setEnabled(false);
            }
        }
    }

    protected void Awake()
    {
        transparencyAnimation = GetComponent<ui.common.Animatable>();
        if (okButton != null)
        {
            okButton.clickCallback += okButtonCallBack;
        }
        if (cancelButton != null)
        {
            cancelButton.clickCallback += cancelButtonCallBack;
        }

        // Any change away from MEASSAGE_BOX hides the window without invoking the stored callback.
        aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += (from, to) =>
        {
            if (from != application.logic.ScreensEnum.MEASSAGE_BOX)
            {
                return;
            }
            Visible = false;
        };
    }
    
    void Start()
    {
        State = MessageBoxState.information;

        var area = GetComponent<ui.common.Area>();
        area.clickCallback += () =>
        {
        };
    }

    public void ShowInformation(string message, params object[] args)
    {
        System.Action<bool> act = null;
        ShowInformation(act, message, args);
    }

    public void ShowInformation(System.Action<bool> _callback, string message, params object[] args)
    {
        // Proceeds if the switch succeeds or a message box is already showing, so a new message
        // replaces the current one; otherwise the message and callback are silently dropped.
        if (!aux.Singleton<application.logic.FeaturesController>.Instance.ChangeCurrentState(application.logic.ScreensEnum.MEASSAGE_BOX) && aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState != application.logic.ScreensEnum.MEASSAGE_BOX)
        {
            return;
        }

        // Reset here because an earlier confirmation may have left a custom OK caption.
        okButton.Title = aux.UserText.OK;
        State = MessageBoxState.information;
        callback = _callback;
        // Format runs only when arguments are given, so a message with literal braces and no
        // arguments is shown as is.
        Message = args == null || args.Length == 0 ? message : string.Format(message, args);
        Visible = true;
    }

    public void ShowError(string message, params object[] args)
    {
        System.Action<bool> act = null;
        ShowError(act, message, args);
    }

    public void ShowError(System.Action<bool> _callback, string message, params object[] args)
    {
        if (!aux.Singleton<application.logic.FeaturesController>.Instance.ChangeCurrentState(application.logic.ScreensEnum.MEASSAGE_BOX) && aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState != application.logic.ScreensEnum.MEASSAGE_BOX)
        {
            return;
        }

        okButton.Title = aux.UserText.OK;
        State = MessageBoxState.error;
        callback = _callback;
        Message = args == null || args.Length == 0 ? message : string.Format(message, args);
        Visible = true;
    }

    public void ShowConfirmation(string message, string titleOk, string titleCancel, System.Action<bool> _callback)
    {
        if (!aux.Singleton<application.logic.FeaturesController>.Instance.ChangeCurrentState(application.logic.ScreensEnum.MEASSAGE_BOX) && aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState != application.logic.ScreensEnum.MEASSAGE_BOX)
        {
            return;
        }

        State = MessageBoxState.confirmation;
        callback = _callback;
        Message = message;
        okButton.Title = titleOk;
        cancelButton.Title = titleCancel;
        Visible = true;
    }

    public void ShowConfirmation(string message, System.Action<bool> _callback)
    {
        ShowConfirmation(message, aux.UserText.OK, aux.UserText.Cancel, _callback);
    }

    /// <summary>
    /// Hides before calling back, so a callback that shows another message is not hidden by this
    /// close.
    /// </summary>
    void okButtonCallBack()
    {
        Visible = false;
        if (callback != null)
        {
            callback(true);
        }
    }

    void cancelButtonCallBack()
    {
        Visible = false;
        if (callback != null)
        {
            callback(false);
        }
    }

    /// <summary>
    /// Closes without invoking the callback, so the caller gets neither true nor false.
    /// </summary>
    void OnClose()
    {
        Visible = false;
    }

    string _message;
    string Message
    {
        get { return _message; }
        set
        {
            // Truncation happens before the equality check, so re-showing the same text skips
            // relayout.
            value = value.Length > maxMessageLenght ? value.Remove(maxMessageLenght) : value;
            if (_message == value)
            {
                return;
            }
            _message = value;
            UpdateUI(_message);
            if (messageLabel != null)
            {
                messageLabel.Title = _message;
            }
        }
    }

    void UpdateUI(string text)
    {
        if (messageLabel == null)
        {
            return;
        }

        float width = messageLabel.rect.width - messageLabel.Style.padding.left - messageLabel.Style.padding.right;
        float height = iGUIHelper.CalculateHeight(new GUIContent(text), messageLabel.Style, width) + 2f;

        // Margin is 98 and height is capped at 414, so a label measuring 500 becomes 414 and the
        // window height is 512 at most.
        int margin = 128 - 30;

        height = System.Math.Min(height, 512 - margin);

        RectOffset rOffset = messageContainer.margin;
        rOffset.bottom = margin;
        messageContainer.setMargin(rOffset);

        messageWindowContainer.setHeight(height + margin);
    }
}
