/*
 * Renders one network user as a row in the collaboration list and turns clicks on it into
 * camera-share actions. Initialize binds a remote user, never the local one, and that computes a
 * StateEnum from the camera-share roles of that user and of the local user. Every State change
 * repaints the row, shows the one action element whose index matches the state, and starts an
 * asynchronous user-info lookup that fills in the name and avatar. While enabled, the component
 * listens to the network client's join, leave, sync and swap events and recomputes the state. A
 * click on any action element runs Selector, which picks join, accept-swap or switch-session based
 * on the current state.
 */
using UnityEngine;
using amazon.lib.Notifier;
using System;
using System.Collections.Generic;
using aux;
using vim;
using Color = UnityEngine.Color;

namespace collaboration {
[RequireComponent(typeof(iGUI.iGUIPanel))]
public class CollaborationUserElement2 : MonoBehaviour
{
    /// <summary>
    /// Raised from the person setter after the state has been recomputed, with the new user, which
    /// may be null.
    /// </summary>
    public event Action<NetworkUser> UserChanged;

    /// <summary>
    /// Placeholder id used before a user is bound and when Initialize receives the local user; it
    /// also becomes the GameObject name.
    /// </summary>
    public const string NoOnlineUsersId = "NoOnlineUsers";

    public enum StateEnum
    {
        Unknown,
        Buzy,
        Free,
        IsRequestingToJoin,
        AnotherSessionAdminFree,
        AnotherSessionAdminBuzy,
        AnotherSessionUser,
        TheSameSessionAdmin,
        TheSameSessionUser,
        HaveSentRequestToSwap
    }

    public iGUI.iGUIPanel backgroundCollaborationStatusHolder;
    public Color backgroundTheSameSessionColor = Color.green;
    public Color backgroundHaveSentRequestToSwap = Color.blue;
    public Color backgroundDefaultColor = Color.white;

    public Color defaultTextColor = new Color(0x4c, 0x4c, 0x4c);

    public Texture2D defaultAvatarImage;
    public iGUI.iGUIImage avatar;
    public iGUI.iGUIImage avatarBorder;
    public iGUI.iGUIImage avatarBackground;

    public ui.text.TextControl textLabel;
    public ui.text.TextControl secondTextLabel;

    public ui.text.TextControl requestingElement;

    /// <summary>
    /// Indexed by the numeric value of StateEnum in UpdateActionUI, so entry order must follow the
    /// enum order; Awake skips null entries when wiring clicks.
    /// </summary>
    public List<ui.common.Element> actionElements;

    /// <summary>
    /// Invoked after every click, whatever action Selector took or skipped.
    /// </summary>
    public Action OnSelectorClick = () => { };

    private string _id;

    /// <summary>
    /// Setting the id also renames the GameObject, and the setter skips both when the value is
    /// unchanged.
    /// </summary>
    public string id
    {
        get {
            return _id;
        }
        protected set {
            if (_id == value) {
                return;
            }
            _id = value;
            gameObject.name = _id;
        }
    }

    public iGUI.iGUIPanel Holder { get; private set; }

    void Awake()
    {
        Holder = GetComponent<iGUI.iGUIPanel>();
        id = NoOnlineUsersId;

        // Every action element routes its click to Selector, which decides by State rather than by
        // which element was clicked.
        foreach (var e in actionElements) {
            if (e != null) {
                e.clickCallback += Selector;
            }
        }
    }

    void OnEnable()
    {
        // Each client event binds the UpdateState overload that matches its delegate type:
        // parameterless events recompute unconditionally, and per-user events recompute only when
        // they concern the bound person.
        aux.Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates += UpdateState;
        aux.Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += UpdateState;
        aux.Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += UpdateState;
        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerJoin_Cancel += UpdateState;
        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap += UpdateState;
        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap_Cancel += UpdateState;
    }

    void OnDisable()
    {
        // Handlers are left in place when the network singleton or its client no longer exists.
        if (aux.Singleton<NetworkControl>.Instance == null || aux.Singleton<NetworkControl>.Instance.Client == null) {
            return;
        }
        aux.Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates -= UpdateState;
        aux.Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined -= UpdateState;
        aux.Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved -= UpdateState;
        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerJoin_Cancel -= UpdateState;
        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap -= UpdateState;
        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap_Cancel -= UpdateState;
    }

    /// <summary>
    /// The local user is never shown: id is reset and person stays as it was; any other user,
    /// including null, goes through the person setter.
    /// </summary>
    public void Initialize(NetworkUser user)
    {
        if (user != null && user.IsLocal) {
            id = NoOnlineUsersId;
            // In my list all users. And I don't want to add my user to online users.
        } else {
            person = user;
        }
    }

    private NetworkUser _user;

    public NetworkUser person
    {
        get {
            return _user;
        }
        // A new user updates id (a null user keeps the old id), recomputes State, which repaints
        // the row, and then raises UserChanged; assigning the same user does nothing.
        private set {
            if (_user == value) {
                return;
            }
            _user = value;
            id = _user != null ? _user.UserId : id;
            State = DetermineState();
            if (UserChanged != null) {
                UserChanged(_user);
            }
        }
    }

    private NetworkUser localUser
    {
        get {
            return aux.Singleton<NetworkControl>.Instance.Client.LocalUser;
        }
    }

    private NetworkUser localUserMaster
    {
        get {
            return localUser.CameraShare_Master;
        }
    }

    /// <summary>
    /// Dereferences person, so it is only read after person has been checked for null.
    /// </summary>
    private NetworkUser personMaster
    {
        get {
            return person.CameraShare_Master;
        }
    }

    private void Selector()
    {
        DebugConsole.Log("click callback: {0}", State);
        // Free sends a join request, HaveSentRequestToSwap accepts the swap, and a free admin or a
        // user of another session leads to a session switch; other states do nothing.
        switch (State) {
            case StateEnum.Free:
                SendRequestToJoin();
                break;
            case StateEnum.HaveSentRequestToSwap:
                AcceptRequestToSwap();
                break;
            case StateEnum.AnotherSessionAdminFree:
            case StateEnum.AnotherSessionUser:
                JoinToSession();
                break;
            default:
                break;
        }
        OnSelectorClick();
    }

    public void SendRequestToJoin()
    {
        // Only a free remote user shown as Free gets a join request, so clicks while the row shows
        // IsRequestingToJoin send nothing; State is recomputed right after the call.
        if (person == null || person.IsLocal || person.CameraShare_State != NetworkUser.CameraShareState.Free || State != StateEnum.Free) {
            return;
        }
        DebugConsole.Log("Send request to join: {0} ({1} {2})", person.UserId, person.FirstName, person.LastName);
        aux.Singleton<NetworkControl>.Instance.Client.OpCameraShare_Request_Join(person);
        State = DetermineState();
    }

    private void AcceptRequestToSwap()
    {
        // Selector reaches this only in HaveSentRequestToSwap, and the swap goes out only while
        // the person is still a remote slave.
        if (person == null || person.IsLocal || person.CameraShare_State != NetworkUser.CameraShareState.Slave) {
            return;
        }
        aux.Singleton<NetworkControl>.Instance.Client.OpCameraShare_SwapSlave(person);
    }

    private void JoinToSession()
    {
        if (person == null) {
            return;
        }
        // Resolves the session owner: the person itself if it is a master, otherwise its master;
        // the join is skipped when that owner is the local user or no longer a master.
        var master = person.CameraShare_State == NetworkUser.CameraShareState.Master ? person : person.CameraShare_Master;
        if (master.IsLocal || master.CameraShare_State != NetworkUser.CameraShareState.Master) {
            return;
        }
        // A local user that is already a slave asks for confirmation first, because joining moves
        // it to another session; the join runs only if the user confirms.
        if (localUser.CameraShare_State == NetworkUser.CameraShareState.Slave) {
            aux.Singleton<MessageBoxWindow>.Instance.ShowConfirmation(aux.UserText.CollaborationSwitchToAnotherSession, (ok) => {
                if (ok) {
                    aux.Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);
                }
            });
        } else  {
            aux.Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);
        }
    }

    private void UpdateState()
    {
        State = DetermineState();
    }

    private void UpdateState(NetworkUser user)
    {
        // Per-user events are ignored unless they concern the bound person.
        if (person != user) {
            return;
        }
        State = DetermineState();
    }

    private StateEnum _state;

    public StateEnum State
    {
        get {
            return _state;
        }
        set {
            if (_state == value) {
                return;
            }
            // StateChanged runs before _state is assigned, so handlers receive old and new values
            // while State still returns the old one; UpdateUI then runs only for real changes.
            if (StateChanged != null) {
                StateChanged(_state, value, person);
            }
            _state = value;
            UpdateUI();
        }
    }

    public Action<StateEnum, StateEnum, NetworkUser> StateChanged;

    /// <summary>
    /// A free person is Free, or IsRequestingToJoin while it has pending join requests, but only if
    /// the local user is master or free; otherwise Buzy. A master is TheSameSessionAdmin when it is
    /// the local user's master, AnotherSessionAdminBuzy when the local user leads its own session,
    /// else AnotherSessionAdminFree. A slave of neither the local user nor the local user's master
    /// is AnotherSessionUser; otherwise it is HaveSentRequestToSwap while its swap request is set,
    /// else TheSameSessionUser.
    /// </summary>
    private StateEnum DetermineState()
    {
        if (person == null) {
            return StateEnum.Unknown;
        }
        switch (person.CameraShare_State) {

            case NetworkUser.CameraShareState.Free:
                if (localUser.CameraShare_State == NetworkUser.CameraShareState.Master || localUser.CameraShare_State == NetworkUser.CameraShareState.Free) {
                    return person.CameraShare_JoinRequests > 0 ? StateEnum.IsRequestingToJoin : StateEnum.Free;
                }
                return StateEnum.Buzy;

            case NetworkUser.CameraShareState.OperationWithSelf:
                return StateEnum.Buzy;

            case NetworkUser.CameraShareState.Master:
                if (person == localUserMaster) {
                    return StateEnum.TheSameSessionAdmin;
                }
                if (localUser.CameraShare_State == NetworkUser.CameraShareState.Master) {
                    return StateEnum.AnotherSessionAdminBuzy;
                }
                return StateEnum.AnotherSessionAdminFree;

            case NetworkUser.CameraShareState.Slave:
                if (personMaster != localUser && personMaster != localUserMaster) {
                    return StateEnum.AnotherSessionUser;
                }
                if (person.CameraShare_SwapRequest) {
                    return StateEnum.HaveSentRequestToSwap;
                }
                return StateEnum.TheSameSessionUser;

            default:
                return StateEnum.Unknown;
        }
    }

    private void UpdateUI()
    {
        requestingElement.Style.normal.textColor = defaultTextColor;
        textLabel.Style.normal.textColor = defaultTextColor;
        // True when the person and the local user share a session: the person is the local user's
        // master, the local user is the person's master, or both have the same master.
        var localUserIsSlave = localUserMaster == person || (person != null && personMaster != null && localUser == personMaster) || (person != null && personMaster != null && localUserMaster == personMaster);

        var c = Color.white;

        if (person != null && person != null && requestingElement != null) {
            if (person.CameraShare_SwapRequest && localUserIsSlave) {
                requestingElement.Style.normal.textColor = backgroundHaveSentRequestToSwap;
                textLabel.Style.normal.textColor = backgroundHaveSentRequestToSwap;
            }
            // The requesting label shows for swap requests from the same session and for pending
            // join requests; its text is Connecting for a join request, otherwise Requesting
            // control.
            var b = (person.CameraShare_SwapRequest && localUserIsSlave) || State == StateEnum.IsRequestingToJoin;
            requestingElement.setEnabled(b);
            requestingElement.Value = string.Format(State == StateEnum.IsRequestingToJoin ? "Connecting" : "Requesting control");
        }

        // SetUserName branches on requestingElement.enabled, so it is called after the label
        // visibility above has been set.
        SetUserName(person);

        Holder.backgroundColor = c;
        avatarBackground.backgroundColor = c;

        UpdateBackgroundStatusColor();

        UpdateNumberOfUsersUI();

        UpdateActionUI();

        // At most one user-info request runs at a time: while one is pending, later updates don't
        // start another, and the callback clears the handle so the next update can.
        if (getUserInfoCoroutine != null) {
            return;
        }
        var coroutine = aux.Singleton<RevisionControl>.Instance.GetUserInfo(person != null ? person.UserId : string.Empty, (info) => {
            RefreshUI(info);
            getUserInfoCoroutine = null;
        });
        getUserInfoCoroutine = StartCoroutine(coroutine);
    }

    private void UpdateBackgroundStatusColor()
    {
        var c = backgroundDefaultColor;
        // Same-session rows, admin or user, get the same-session colour, and a pending swap
        // request overrides it; the first two checks use a fresh DetermineState, the last one the
        // stored State.
        if (DetermineState() == StateEnum.TheSameSessionUser)
        {
            c = backgroundTheSameSessionColor;
        }
        else if (DetermineState() == StateEnum.TheSameSessionAdmin)
        {
            c = backgroundTheSameSessionColor;
        }

        if (State == StateEnum.HaveSentRequestToSwap)
        {
            c = backgroundHaveSentRequestToSwap;
        }
        backgroundCollaborationStatusHolder.backgroundColor = c;
    }

    private void UpdateNumberOfUsersUI()
    {
    }

    private void UpdateActionUI()
    {
        // Example: State Free has value 2, so every action element is disabled and element 2
        // enabled again; if the list has fewer entries than value plus one, nothing is changed.
        // Only Unknown blocks its element.
        var i = (int)State;
        if (actionElements.Count <= i) {
            return;
        }
        var e = actionElements[i];

        actionElements.ForEach((ui.common.Element item) => {
            item.setEnabled(false);
        });
        e.setEnabled(true);
        e.Blocked = State == StateEnum.Unknown;
    }

    private Coroutine getUserInfoCoroutine;

    /// <summary>
    /// The default avatar goes in first so the previous user's picture doesn't linger during the
    /// download; the downloaded texture and the default image are then handed to the texture cache
    /// for the avatar.
    /// </summary>
    private void RefreshUI(UserInfo info)
    {
        if (avatar != null) {
            avatar.image = defaultAvatarImage;
        }
        SetUserName(info);
        if (info != null && avatar != null) {
            aux.ProjectHelper.RequestToDownloadImage(info.AvatarUrl, true, FilterMode.Bilinear, (texture) => {
                aux.TextureCache.RefreshGameObjectTexture(avatar, texture, defaultAvatarImage);
            });
        }
    }

    private void SetUserName(NetworkUser person)
    {
        if (person != null) {
            if (requestingElement.enabled) {
                textLabel.Value = person.FirstName + ' ' + person.LastName;
                secondTextLabel.Value = string.Empty;
                secondTextLabel.setEnabled(false);
            } else {
                textLabel.Value = person.FirstName;
                secondTextLabel.Value = person.LastName;
                secondTextLabel.setEnabled(true);
            }
        } else {
            textLabel.Value = string.Empty;
            secondTextLabel.Value = string.Empty;
        }
    }

    private void SetUserName(UserInfo info)
    {
        if (info != null) {
            if (requestingElement.enabled) {
                // With no person bound, the combined-name branch leaves the first label empty even
                // when info has names.
                textLabel.Value = person != null ? info.FirstName + ' ' + info.LastName : string.Empty;
                secondTextLabel.Value = string.Empty;
                secondTextLabel.setEnabled(false);
            } else {
                textLabel.Value = info.FirstName;
                secondTextLabel.Value = info.LastName;
                secondTextLabel.setEnabled(true);
            }
        } else {
            textLabel.Value = string.Empty;
            secondTextLabel.Value = string.Empty;
        }
    }

    /// <summary>
    /// Removing handlers that OnDisable already removed does nothing, since removing an absent
    /// delegate is a no-op; the avatar's texture is released from the cache last.
    /// </summary>
    void OnDestroy()
    {
        if (aux.Singleton<NetworkControl>.Instance != null && aux.Singleton<NetworkControl>.Instance.Client != null) {
            aux.Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates -= UpdateState;
            aux.Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined -= UpdateState;
            aux.Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved -= UpdateState;
            aux.Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerJoin_Cancel -= UpdateState;
            aux.Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap -= UpdateState;
            aux.Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap_Cancel -= UpdateState;
        }
        aux.TextureCache.UnuseTexture(avatar);
    }
}

}
