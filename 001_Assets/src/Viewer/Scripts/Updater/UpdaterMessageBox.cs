/*
 * A modal update prompt with Skip, Install and Later buttons. Show fills the texts, sizes the
 * scrollable message to fit, stores the caller's callback and fades the box in. Any button hides
 * the box and reports the matching Answer. Any screen-state change hides it without calling back.
 * Visibility is delegated to the required transparency Animatable.
 */
using System;

using UnityEngine;
using aux;
using ui.common;
using ui;
using ui.screens.gallery.mvc;
using vim;

[RequireComponent (typeof (Area))]
[RequireComponent (typeof (TransparencyAnimation))]
public class UpdaterMessageBox : MonoBehaviour
{
    public enum Answer
    {
        Skip,
        Install,
        Later,
    }

    [SerializeField] Element title;
    [SerializeField] Element messageLabel;
    [SerializeField] iGUI.iGUIElement messageWindowContainer;
    [SerializeField] iGUI.iGUIElement messageContainer;
    [SerializeField] iGUIScrollViewExtented scroll;
    [SerializeField] Element skipButton;
    [SerializeField] Element installButton;
    [SerializeField] Element laterButton;
    [SerializeField] Element icon;

    Action<Answer> callback;

    public bool Visible {
        get { return transparencyAnimation.Visible; }
        set {
            // ProjectsScreen's element is made passive while the box is shown and active again
            // when it hides.
            if (Visible == value)
                return;

            Singleton<ProjectsScreen>.Instance.GetComponent<iGUI.iGUIElement> ().passive = value;
            transparencyAnimation.Visible = value;
        }
    }

    Animatable transparencyAnimation;

    protected void Awake ()
    {
        transparencyAnimation = GetComponent <Animatable> ();

        skipButton.clickCallback += () => { FireCallback (Answer.Skip); };
        installButton.clickCallback += () => { FireCallback (Answer.Install); };
        laterButton.clickCallback += () => { FireCallback (Answer.Later); };

		Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged +=
		(application.logic.ScreensEnum from, application.logic.ScreensEnum to) =>
		{
			Visible = false;
		};
    }

    void FireCallback (Answer ans)
    {
        // The box is hidden before the callback runs, so a callback that calls Show again leaves
        // the box visible.
        Visible = false;
        if (callback != null)
            callback (ans);
    }

    void Start ()
    {
        Area area = GetComponent <Area> ();
        area.clickCallback += () => { };
    }

    public void Show (Action<Answer> callback, string message)
    {
        title.Title = UserText.updater_UpdateAvailableShort;
        skipButton.Title = UserText.SkipUpdate;
        installButton.Title = UserText.InstallUpdate;

        // Each Show replaces the previous callback; only the latest caller is answered.
        this.callback = callback;
        Message = message;
        Visible = true;
    }

    void OnClose ()
    {
        Visible = false;
    }

    string _message;

    string Message
    {
        get { return _message; }
        set
        {
            // Setting the same text again skips the re-measure.
            if (_message == value)
                return;

            _message = value;
            UpdateUI (_message);

            if (messageLabel != null)
                messageLabel.Title = _message;
        }
    }

    /// <summary>
    /// Measures the text's height at the label's current width and applies it to both the scroll
    /// area and the label. The container is refreshed last so its layout picks up the new height.
    /// </summary>
    void UpdateUI (string text)
    {
        GUIContent content = new GUIContent (text);

        float w = messageLabel.getAbsoluteRect ().width;

        float height = messageLabel.Style.CalcHeight (content, w);

        scroll.areaHeight = height;
        messageLabel.setHeight (height);

        messageWindowContainer.refreshRect ();
    }
}
