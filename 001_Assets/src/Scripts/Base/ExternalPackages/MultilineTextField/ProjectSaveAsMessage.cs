/*
 * Modal prompt that shows a multiline field filled with a given string. It passes the edited text
 * to onFinish on confirm or Enter, or calls onCancel, and hides itself in both cases. Visibility
 * is container.enabled, and only real changes are reported to ClicksBlockerPanel5 and
 * OnVisibilityChanged. When the text's measured height changes, RepositionContent resizes the
 * field, the scroll area and the message box. When the layout container's y is at or below -30, it
 * uses the keyboard height from iOSLayoutCorrector as the bottom margin.
 */
using iGUI;
using UnityEngine;
using ui.common;
using ui.text;
using aux;

//! Provides user with UI for saving file as new project.
public class ProjectSaveAsMessage : MonoBehaviour {

    #region UI references
    [SerializeField]
    iGUIElement container;

    [SerializeField]
    iGUIElement messageContainer;
    [SerializeField]
    iGUIElement message;
    [SerializeField]
    iGUIElement iosLayoutContainer;
    [SerializeField]
    Element blocker;
    [SerializeField]
    Element confirm;
    [SerializeField]
    Element cancel;
    [SerializeField]
    iGUIScrollView scroll;
    [SerializeField]
    MultilineField textField;
    #endregion

    #region interface
    public System.Action<bool> OnVisibilityChanged;
    bool Visible {
        // The value is assigned every time, but notifications go out only when it differs from the
        // previous state.
        set {
            bool wasVisible = container.enabled;
            container.enabled = value;

            if (wasVisible != value) {
                Singleton<ClicksBlockerPanel5>.Instance.ProjectSaveAsMessageVisibilityChanged(value);

                if (OnVisibilityChanged != null)
                    OnVisibilityChanged(value);
            }
        }
        get { return container.enabled; }
    }

    System.Action<string> onFinish;
    System.Action onCancel;

    public void Show(string str, System.Action<string> onFinish, System.Action onCancel) {

        textField.Value = str;
        Visible = true;

        this.onFinish = onFinish;
        this.onCancel = onCancel;

        textField.focus();
    }

    /// <summary>
    /// The callbacks are cleared before hiding, so neither of them runs.
    /// </summary>
    public void ForceClose() {
        onFinish = null;
        onCancel = null;
        Visible = false;
    }
    #endregion

    #region unitys stuff
    private void Awake() {
        blocker.clickCallback +=
            delegate {
            };

        confirm.clickCallback += confirm_clickCallback;

        // Enter confirms in the same way as the confirm button.
        textField.enterKeyCallback += delegate {
            confirm_clickCallback();
        };

        cancel.clickCallback += cancel_clickCallback;

        textField.valueChangeCallback += OnMessageTextChanged;
    }

    void Start() {
    }

    #endregion

    #region private
    /// <summary>
    /// The callbacks are kept after hiding until the next Show replaces them.
    /// </summary>
    void cancel_clickCallback() {
        if (onCancel != null)
            onCancel();

        Visible = false;
    }

    void confirm_clickCallback() {
        if (onFinish != null)
            onFinish(textField.Value);

        Visible = false;
    }

    float lastTextHeight;

    /// <summary>
    /// The text is measured at the field's current width, and layout is redone only when its height
    /// changes; typing that does not wrap to a new line leaves the layout untouched.
    /// </summary>
    void OnMessageTextChanged(TextControl text) {

        var guiContent = new GUIContent(text.Value);
        var height = text.Style.CalcHeight(guiContent, text.getAbsoluteRect().width);

        if (lastTextHeight != height) {
            lastTextHeight = height;
            RepositionContent();
        }

    }

    void RepositionContent() {

        float vertPos = 0.0f;

        float contentHeight = 0.0f;

        var header_size = 0.0f;
        contentHeight += header_size;

        textField.setY(vertPos);

        var text_content = new GUIContent(textField.Value);
        float height = textField.Style.CalcHeight(text_content, textField.getAbsoluteRect().width);

        height += 18f; //for padding

        textField.setHeight(height);
        contentHeight += height;

        // The scroll position moves by the growth of the content. For example, if the area grows
        // from 100 to 130 with the scroll at 10, the scroll goes to 40.
        var deltaHeight = contentHeight - scroll.areaHeight;

        scroll.areaHeight = contentHeight;

        scroll.setVerticalScrollPosition(scroll.scrollPosition.y + deltaHeight);

        var corrected_start = 128;
        var corrected_end = iosLayoutContainer.getAbsoluteRect().y > -30f
            ? 128
            : aux.Singleton<ui.iOSLayoutCorrector>.Instance.TouchScreenKeyboardHeight;

        messageContainer.setMargin(new RectOffset(0, 0, corrected_start, corrected_end));

        var containerHeights = messageContainer.getAbsoluteRect().height;
        // The box is capped at the container height. For example, a content height of 58 gives
        // min(154, containerHeights).
        var height_of_box = Mathf.Min(48 + contentHeight + 48, containerHeights);

        message.setHeight(height_of_box);

        messageContainer.container.refreshRect();
    }

    /// <summary>
    /// Checks the layout container's y once per second while the prompt is visible, and relayouts
    /// when it has changed.
    /// </summary>
    System.Collections.IEnumerator CheckIfKeyboardIsOut() {
        float lastContainerY = iosLayoutContainer.getAbsoluteRect().y;  //значение по умолчанию
        while (true) {

            if (Visible) {
                float curPos = iosLayoutContainer.getAbsoluteRect().y;
                var positionChanged = !Mathf.Approximately(lastContainerY, curPos);

                if (positionChanged) {
                    lastContainerY = curPos;

                    RepositionContent();
                }
            }

            yield return new WaitForSeconds(1f);
        }
    }

    #endregion
}
