/*
 * Drives one collaboration notification row for a network user. It shows the user's name and
 * avatar, enables the one action element that matches the state, and runs that state's
 * camera-share operation when the element is clicked. Initialize stores the user and state, fills
 * the labels from the NetworkUser, and starts a RevisionControl user-info request whose reply
 * refreshes the name and avatar. Click handlers are wired in Awake. Owners react through
 * OnWholeElementClick and OnSelectorClick, which start as empty delegates so they can be invoked
 * without a null check.
 */
using amazon.lib.Notifier;
using application.logic;
using aux;
using iGUI;
using System;
using System.Collections.Generic;
using UnityEngine;
using ui.common;
using ui.screens;
using ui.text;

public class CameraShareNotification : BaseNotification
{
    /// <summary>
    /// The numeric values double as indexes into actionElements, so state 2 enables
    /// actionElements[2].
    /// </summary>
    public enum StateEnum
    {
        Free = 0,
        AnotherSessionUser = 1,
        HaveSentRequestToSwap = 2,
        Empty = 3
    }

    public iGUIPanel backgroundCollaborationStatusHolder;

    public TextControl textLabel;
    public TextControl secondTextLabel;
    public iGUIImage avatar;
    public iGUIImage avatarBorder;
    public iGUIImage avatarBackground;
    public Texture2D defaultAvatarImage;
    public Element WholeElement;
    public List<Element> actionElements;

    public Color backgroundHaveSentRequestToSwap = Color.blue;
    public Color backgroundDefaultColor = Color.white;
    public Color defaultTextColor = new Color(76, 76, 76);

    public System.Action OnWholeElementClick = () => {};
    public System.Action OnSelectorClick = () => {};

    public iGUIPanel Holder { get; private set; }

    private Coroutine getUserInfoCoroutine;

    /// <summary>
    /// Set by the Initialize overload that takes a status line; it decides whether the user-info
    /// reply writes the full name or the first name alone.
    /// </summary>
    bool hasStatusLine = false;


    CameraShareNotification.StateEnum _state;
    NetworkUser _user;

    void Awake()
    {
        Holder = GetComponent<iGUIPanel>();

        if (WholeElement != null)
        {
            WholeElement.clickCallback += WholeElementClicked;
        }

        foreach (var a in actionElements)
        {
            if (a != null)
            {
                a.clickCallback += SetActionOnActionElement;
            }
        }

        Type = NotificationType.CameraShare;
    }

    void WholeElementClicked()
    {
        OnWholeElementClick();
    }

    public virtual void Initialize(NetworkUser user, StateEnum state)
    {
        _user = user;
        _state = state;
        hasStatusLine = false;
        SetUserName(user);
        UpdateUI(user, state);
    }

    public virtual void Initialize(NetworkUser user, StateEnum state, string statusLine)
    {
        _user = user;
        _state = state;
        hasStatusLine = true;
        SetUserName(user, statusLine);
        UpdateUI(user, state);
        // First name A, last name B and status S give "A_B_S".
        Value = string.Format("{0}_{1}_{2}", user.FirstName, user.LastName, statusLine);
    }

    /// <summary>
    /// Chooses the operation from the stored state. Empty runs none, and OnSelectorClick fires in
    /// every case after the switch.
    /// </summary>
    void SetActionOnActionElement()
    {
        switch (_state)
        {
            case StateEnum.Free:
                SendRequestToJoin();
                break;
            case StateEnum.HaveSentRequestToSwap:
                AcceptRequestToSwap();
                break;
            case StateEnum.AnotherSessionUser:
                JoinToSession();
                break;
            default: break;
        }

        OnSelectorClick();
    }

    void SendRequestToJoin()
    {
        Debug.Log("SendRequestToJoin");
        // A request is only sent to a remote user whose camera share is Free. The scene is loaded
        // first if needed, and the request goes out only when loading reports success.
        if (_user == null || _user.IsLocal || _user.CameraShare_State != NetworkUser.CameraShareState.Free)
        {
            return;
        }

        System.Action<bool> cl = (isLoaded) =>
        {
            if (isLoaded)
            {
                Singleton<NetworkControl>.Instance.Client.OpCameraShare_Request_Join(_user);
            }
        };

        SceneScreen.LoadTheSceneIfNotLoaded(cl);
    }

    void AcceptRequestToSwap()
    {
        Debug.Log("AcceptRequestToSwap");
        // Only a remote user currently in the Slave state can be swapped in.
        if (_user == null || _user.IsLocal || _user.CameraShare_State != NetworkUser.CameraShareState.Slave)
        {
            return;
        }
        Singleton<NetworkControl>.Instance.Client.OpCameraShare_SwapSlave(_user);
    }

    private void JoinToSession()
    {
        if (_user == null)
        {
            return;
        }

        Debug.Log("JoinToSession");

        // Resolves the session master: the user itself when it is Master, otherwise the master it
        // follows.
        NetworkUser MyMaster = (_user.CameraShare_State == NetworkUser.CameraShareState.Master) ? _user : _user.CameraShare_Master;

        if (MyMaster == null)
        {
            return;
        }

        // Joining needs a remote master that still reports the Master state.
        if (MyMaster.IsLocal || MyMaster.CameraShare_State != NetworkUser.CameraShareState.Master)
        {
            return;
        }

        System.Action<bool> cl = (isLoaded) =>
        {
            if (isLoaded)
            {
                // A local user who already follows another session is asked to confirm before
                // switching; otherwise the join is sent at once.
                if (Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave)
                {
                    Singleton<MessageBoxWindow>.Instance.ShowConfirmation(UserText.CollaborationSwitchToAnotherSession, (ok) =>
                    {
                        if (ok)
                        {
                            Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(MyMaster);
                        }
                    });
                }
                else
                {
                    Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(MyMaster);
                }

            }
        };

        SceneScreen.LoadTheSceneIfNotLoaded(cl);

    }

    void UpdateUI(NetworkUser user, StateEnum state)
    {
        // Stopping the previous request keeps a reply for an earlier user from overwriting this
        // row, and the callback also drops any reply whose user is no longer the current one.
        if (getUserInfoCoroutine != null)
        {
            StopCoroutine(getUserInfoCoroutine);
            getUserInfoCoroutine = null;
        }
        UpdateActionUI(state);
        // A null user is requested with an empty id.
        var coroutine = aux.Singleton<RevisionControl>.Instance.GetUserInfo(user != null ? user.UserId : string.Empty, (vim.UserInfo info) => {
            if (user != _user)
            {
                return;
            }
            RefreshUI(info);
            getUserInfoCoroutine = null;
        });
        getUserInfoCoroutine = StartCoroutine(coroutine);
    }

    void UpdateActionUI(StateEnum state)
    {
        var stateIndex = (int)state;

        {
            var projScene = aux.Singleton<ProjectOpener>.Instance.LoadedProject;
            // Every action element turns passive unless the loaded project has a viewer scene,
            // whatever the state.
            var isExistViewerScene = (projScene != null && projScene.Prj4_IsExistViewerScene());
            foreach (var element in actionElements)
            {
                element.Passive = !isExistViewerScene;
            }
        }

        // A state without a matching element, such as Empty when fewer than four elements exist,
        // leaves the enabled flags untouched.
        if (actionElements.Count <= stateIndex)
        {
            return;
        }

        var needActiveElem = actionElements[stateIndex];
        // All elements are disabled first, so exactly one stays enabled afterwards.
        actionElements.ForEach((e) => e.setEnabled(false));
        needActiveElem.setEnabled(true);
    }

    void UpdateBackgroundStatusColor(StateEnum state)
    {
        Color bgColor = backgroundDefaultColor;
        if(state == StateEnum.HaveSentRequestToSwap)
        {
            bgColor = backgroundHaveSentRequestToSwap;
        }
        backgroundCollaborationStatusHolder.backgroundColor = bgColor;
        textLabel.Style.normal.textColor = bgColor;
    }

    void RefreshUI(vim.UserInfo info)
    {
        if (avatar != null)
        {
            // Reset to the default first, so a previous user's avatar does not stay while the new
            // one downloads or when the reply has no info.
            avatar.image = defaultAvatarImage;
        }

        SetUserName(info);

        if (info != null && avatar != null)
        {
            ProjectHelper.RequestToDownloadImage(info.AvatarUrl, true, FilterMode.Bilinear, (Texture texture) =>
            {
                TextureCache.RefreshGameObjectTexture(avatar, texture, defaultAvatarImage);
            });
        }

    }

    void SetUserName(NetworkUser person, string statusLine = null)
    {
        if (person != null)
        {
            // With a status line, the full name goes on the first label and the status on the
            // second, for example "First Last" over "is online". Without one, the first and last
            // names are split across the two labels.
            if(!string.IsNullOrEmpty(statusLine))
            {
                textLabel.Value = person.FirstName + ' ' + person.LastName;
                secondTextLabel.Value = statusLine;
            }
            else
            {
                textLabel.Value = person.FirstName;
                secondTextLabel.Value = person.LastName;
            }
        }
        else
        {
            textLabel.Value = string.Empty;
            secondTextLabel.Value = string.Empty;
        }
    }

    void SetUserName(vim.UserInfo info)
    {
        if (info == null)
        {
            return;
        }

        // Only the first label changes, so the second keeps the status line or last name set by
        // the NetworkUser overload.
        if (hasStatusLine)
        {
            textLabel.Value = info.FirstName + ' ' + info.LastName;
        }
        else
        {
            textLabel.Value = info.FirstName;
        }
    }

    void OnDestroy()
    {
        // Releases the avatar's use of the cached texture when the row is destroyed.
        TextureCache.UnuseTexture(avatar);
    }
}
