/*
 * Modal text editor for markup text. Show fills the field, makes the panel visible, stores the
 * confirm and cancel callbacks and focuses input. Confirming, by button or Enter, passes the text
 * to onFinish, while cancelling calls onCancel; both hide the panel. ForceClose hides it without
 * calling either callback. Text edits and on-screen keyboard changes call RepositionContent, which
 * resizes the field and message box.
 */
using UnityEngine;
using System;
using iGUI;
using ui;
using ui.common;
using ui.text;
using aux;

public class MarkupEditText : MonoBehaviour
{
    [SerializeField]
    iGUIElement container;

    [SerializeField]
    iGUIElement messageContainer;

    [SerializeField]
    iGUIElement message;

    [SerializeField]
    iGUIElement iosLayoutContainer;

    [SerializeField]
    ui.common.Element blocker, confirm, cancel;

    [SerializeField]
    iGUIScrollView scroll;

    [SerializeField]
    MultilineField textField;

    Action<string> onFinish;
    Action onCancel;

    public Action<bool> OnVisibilityChanged;

    iGUIElement lastTartget;
    float lastTextHeight;

    /// <summary>
    /// Raises OnVisibilityChanged only when the value actually changes, so hiding an already hidden
    /// editor does not notify.
    /// </summary>
    public bool Visible
    {
        get { return container.enabled; }
        private set
        {
            bool prevValue = container.enabled;
            container.enabled = value;
            if (prevValue != value)
                if (OnVisibilityChanged != null)
                    OnVisibilityChanged.Invoke(value);
        }
    }

    void Awake()
    {
        // The empty handler lets the blocker take clicks without acting on them.
        blocker.clickCallback += delegate { return; };
        confirm.clickCallback += confirm_clickCallback;
        textField.enterKeyCallback += delegate { confirm_clickCallback(); };
        cancel.clickCallback += cancel_clickCallback;
        textField.valueChangeCallback += OnMessageTextChanged;
    }

    void Start()
    {

    }

    public void OnKeyboardOutChanged(iGUIElement target)
    {
        // Relayouts only when focus moves to or from iosLayoutContainer. Reaching it means the
        // keyboard is out, which changes the bottom margin.
        if(lastTartget==iosLayoutContainer|| target==iosLayoutContainer)
            RepositionContent(target==iosLayoutContainer);
        lastTartget = target;
    }

    public void Show(string str, Action<string> onFinish, Action onCancel)
    {
        textField.Value = str;
        Visible = true;
        this.onFinish = onFinish;
        this.onCancel = onCancel;

        textField.focus();
    }

    public void ForceClose()
    {
        onFinish = null;
        onCancel = null;
        Visible = false;
    }

    void cancel_clickCallback()
    {
        if (onCancel != null)
            onCancel();
        Visible = false;
    }

    void confirm_clickCallback()
    {
        if (onFinish != null)
            onFinish(textField.Value);
        Visible = false;
    }

    void OnMessageTextChanged(TextControl text)
    {
        GUIContent tmpContent = new GUIContent(text.Value);
        float textHeight = text.Style.CalcHeight(tmpContent, text.getAbsoluteRect().width);
        // Relayouts only when the measured height changes, not on every keystroke.
        if (lastTextHeight != textHeight)
        {
            lastTextHeight = textHeight;
            RepositionContent(lastTartget == iosLayoutContainer);
        }
    }

    void RepositionContent(bool keyboardIsOut)
    {
        float contentHeight = 0;
        //LABEL
        float margin = 0; 
        textField.setY(margin); contentHeight += margin;

        //MSG
        GUIContent tmpContent = new GUIContent(textField.Value);
        float textHeight = textField.Style.CalcHeight(tmpContent, textField.getAbsoluteRect().width);
        // Example: measured text 82 gives a field height of 100 with the 18 extra.
        textHeight += 18;
        textField.setHeight(textHeight);
        contentHeight += textHeight;
       
        float diff = contentHeight - scroll.areaHeight;
        scroll.areaHeight = contentHeight;
        // Shifts the scroll position by the height change, so content keeps the same distance from
        // the bottom as the area grows.
        scroll.setVerticalScrollPosition(scroll.scrollPosition.y + diff);

        int windowOffsetHeight = 128;
        // The bottom margin is the on-screen keyboard height while it is out, otherwise a fixed
        // 128.
        int keyboardHeigth = keyboardIsOut ? Singleton<iOSLayoutCorrector>.Instance.TouchScreenKeyboardHeight : 128;
       
        messageContainer.setMargin(new RectOffset(0, 0, windowOffsetHeight, keyboardHeigth));
        float msgHeightMax = messageContainer.getAbsoluteRect().height;

        // Example: content 100 gives 9 + 100 + 48 = 157, capped at the container's available
        // height.
        float msgHeight = Mathf.Min(9 + contentHeight + 48, msgHeightMax);
        message.setHeight(msgHeight);
        messageContainer.container.refreshRect();
    }
}
