/*
 * Shows team users as a scrollable list of toggle buttons, one per user, and reports the chosen
 * user, or null, through onDone. Refresh rebuilds the buttons sorted by full name and marks the
 * current user. Clicking a button selects that user and fires onDone at once. The filter hides
 * buttons that fail it, and RefreshScroll resizes the scroll area to the visible rows.
 * selectedAssignee must always be a key of user2control, since SelectAssignee looks its button up
 * there.
 */
using iGUI;
using System.Collections.Generic;
using ui.common;
using UnityEngine;
using vib.platform;
using static vib.Project;
using aux;
using System.Linq;

[RequireComponent( typeof( iGUIElement ) )]
public class GUIMarkerSelectUser : MonoBehaviour, IToggleVisibilty, iEditInfo
{
  [System.NonSerialized]
  public iGUIElement container;
  [SerializeField]
  iGUIScrollView scrollView;
  [SerializeField]
  ToggleStrokeButton assigneePrefab;
  [SerializeField]
  iGUIElement assigneesContainer;
  [SerializeField]
  Element doneButton;
  [SerializeField]
  SimpleFilterViewImpl objectsFilterView;
  [SerializeField]
  iGUILabel noMatchesFoundLabel;
  [SerializeField]
  Element restoreButton;
  TeamUser selectedAssignee;
  Dictionary<TeamUser, ToggleStrokeButton> user2control = new Dictionary<TeamUser, ToggleStrokeButton>();
  List<ToggleStrokeButton> toggleUsers = new List<ToggleStrokeButton>();
  FilterImpl<ToggleStrokeButton> filter = new FilterImpl<ToggleStrokeButton>();

  public event System.Action<TeamUser> onDone;


  void Awake()
  {
    container = GetComponent<iGUIElement>();

    doneButton.clickCallback += OnDoneClicked;
    filter.ConnectRequest( new ToggleButtonFilterRequest( objectsFilterView ) );
    filter.OnFilterChanged += OnFilterChanged;

    restoreButton.clickCallback += OnRestoreClicked;
  }

  /// <summary>
  /// Clears the selection and reports null to onDone listeners.
  /// </summary>
  void OnRestoreClicked()
  {
    SelectAssignee( null );
    OnDoneClicked();
  }

  public void ToggleView( bool single )
  {
    restoreButton.setEnabled( !single );
  }

  public void ToggleVisible( bool visible )
  {
    container.setEnabled( visible );
  }

  public bool IsOpen()
  {
    return container.enabled;
  }

  static int CompareTeamUser( TeamUser x, TeamUser y )
  {
    return x.FullName.CompareTo( y.FullName );
  }

  public void Refresh( List<TeamUser> users, TeamUser current )
  {
    users.Sort( CompareTeamUser );

    toggleUsers.ForEach( a =>
    {
      // Destroy only takes effect later in the frame, so detaching first keeps old buttons out of
      // the container's layout refresh below.
      a.transform.parent = null;
      Destroy( a.gameObject );
    } );
    toggleUsers.Clear();
    user2control.Clear();

    // The old buttons are gone, so the previous selection has no control to untoggle and must be
    // dropped before selecting again.
    selectedAssignee = null;
    foreach (var i in users)
    {
      var newObj = Object.Instantiate( assigneePrefab.gameObject ) as GameObject;
      newObj.transform.parent = assigneesContainer.transform;
      iGUIHelper.NameByOrder( newObj, toggleUsers.Count );

      var button = newObj.GetComponent<ToggleStrokeButton>();
      var userlocal = i;
      button.onClick += () =>
      {
        SelectAssignee( userlocal );
        OnDoneClicked();
      };
      button.SetText( i.FullName, 232 );
      // New buttons follow the filter already in effect.
      button.container.setEnabled( filter.PassFilter( button ) );
      toggleUsers.Add( button );

      user2control[i] = button;
    }

    // current must be null or one of users, or the dictionary lookup throws.
    SelectAssignee( current );

    assigneesContainer.refreshRect();
    RefreshScroll();
  }

  public void ForceClose()
  {
    OnDoneClicked();
  }

  void OnDoneClicked()
  {
    if (onDone != null)
      onDone( selectedAssignee );
  }

  void OnFilterChanged()
  {
    toggleUsers.ForEach( a =>
    {
      a.container.setEnabled( filter.PassFilter( a ) );
    } );
    RefreshScroll();
  }

  void RefreshScroll()
  {
    var count = toggleUsers.Where( f => f.container.enabled ).ToList().Count;
    // Each visible row takes 48 units, so 5 visible users give a height of 240.
    scrollView.areaHeight = count * 48f;
    scrollView.refreshRect();

    if (noMatchesFoundLabel != null)
    {
      noMatchesFoundLabel.enabled = (count == 0);
      noMatchesFoundLabel.label.text = UserText.NoMatchesFound;
    }
  }

  void SelectAssignee(TeamUser user)
  {
    if (selectedAssignee != null)
    {
      var old = user2control[selectedAssignee];
      old.Toggle( false );
    }

    selectedAssignee = user;

    if (user != null)
    {
      var controll = user2control[user];
      controll.Toggle( true );
    }
  }
}
